using System.Collections.Generic;
using System.Threading;
using Serilog;

namespace LANRAVEL.Core
{
    internal sealed class DeviceCollection
    {
        private readonly ReaderWriterLockSlim mutex = new();
        private readonly Dictionary<long, System.WeakReference<Device>> fictitiousDevices = new();
        private readonly Dictionary<long, Device> realDevices = new();

        private Device defaultDevice = new Device(0, DeviceExistence.Fictitious);

        public DeviceCollection()
        {
        }

        public Device Get(long serial)
        {
            if (serial == 0)
                return defaultDevice;
            mutex.EnterUpgradeableReadLock();
            try
            {
                if (realDevices.TryGetValue(serial, out var device1))
                    return device1;
                if (fictitiousDevices.TryGetValue(serial, out var deviceRef))
                {
                    if (deviceRef.TryGetTarget(out var device2))
                        return device2;
                    mutex.EnterWriteLock();
                    try
                    {
                        device2 = new Device(serial, DeviceExistence.Fictitious);
                        deviceRef.SetTarget(device2);
                        return device2;
                    }
                    finally
                    {
                        mutex.ExitWriteLock();
                    }
                }
                Log.Debug("Creating fictitious device {Id}", serial);
                mutex.EnterWriteLock();
                try
                {
                    var device = new Device(serial, DeviceExistence.Fictitious);
                    fictitiousDevices.Add(serial, new System.WeakReference<Device>(device));
                    return device;
                }
                finally
                {
                    mutex.ExitWriteLock();
                }
            }
            finally
            {
                mutex.ExitUpgradeableReadLock();
            }
        }

        public Device Promote(long serial, DeviceExistence newExistence, out DeviceExistence existed)
        {
            mutex.EnterWriteLock();
            try
            {
                if (fictitiousDevices.Remove(serial, out var rd)
                    && rd.TryGetTarget(out var device1)
                )
                {
                    device1.Promote(newExistence);
                    existed = DeviceExistence.Fictitious;
                    realDevices.Add(serial, device1);
                    return device1;
                }
                if (realDevices.TryGetValue(serial, out var device2))
                {
                    existed = device2.Existence;
                    device2.Promote(newExistence);
                    return device2;
                }
                existed = DeviceExistence.Fictitious;
                var device = new Device(serial, newExistence);
                realDevices.Add(serial, device);
                return device;
            }
            finally
            {
                mutex.ExitWriteLock();
            }
        }

        public bool TryPromoteToDefault(long serial)
        {
            mutex.EnterUpgradeableReadLock();
            try
            {
                if (defaultDevice.Id == 0)
                {
                    defaultDevice = Promote(serial, DeviceExistence.Real, out var _);
                    return true;
                }
                return false;
            }
            finally
            {
                mutex.ExitUpgradeableReadLock();
            }
        }
    }
}
