/*
 * Maps device serial numbers to Device objects. Serial 0 always returns the current default device
 * without locking. Other serials are looked up among real devices, held strongly, and then among
 * fictitious ones, held only by weak references, so unused placeholders can be collected and
 * rebuilt later under the same serial. Promote moves a serial into the real table, and
 * TryPromoteToDefault replaces the placeholder default once, both under the same
 * ReaderWriterLockSlim.
 */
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

        /// <summary>
        /// Placeholder with Id 0 until TryPromoteToDefault swaps in a real device; the field is not
        /// readonly for that reason.
        /// </summary>
        private Device defaultDevice = new Device(0, DeviceExistence.Fictitious);

        public DeviceCollection()
        {
        }

        public Device Get(long serial)
        {
            if (serial == 0)
                return defaultDevice;
            // The upgradeable read lets the lookup run and still move to a write lock for creation
            // without releasing in between.
            mutex.EnterUpgradeableReadLock();
            try
            {
                if (realDevices.TryGetValue(serial, out var realDevice))
                    return realDevice;
                if (fictitiousDevices.TryGetValue(serial, out var deviceRef))
                {
                    if (deviceRef.TryGetTarget(out var fictitiousDevice))
                        return fictitiousDevice;
                    // The weak target was collected, so a fresh fictitious device is put into the
                    // same reference; any state of the old object is lost.
                    mutex.EnterWriteLock();
                    try
                    {
                        fictitiousDevice = new Device(serial, DeviceExistence.Fictitious);
                        deviceRef.SetTarget(fictitiousDevice);
                        return fictitiousDevice;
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

        /// <summary>
        /// existed reports what was known before: the current existence of a real device, or
        /// Fictitious both for a weakly held device and for a serial never seen.
        /// </summary>
        public Device Promote(long serial, DeviceExistence newExistence, out DeviceExistence existed)
        {
            mutex.EnterWriteLock();
            try
            {
                // Remove runs even when the target was collected, so a dead weak entry is dropped
                // and the code falls through to create a new device.
                if (fictitiousDevices.Remove(serial, out var deviceRef)
                    && deviceRef.TryGetTarget(out var fictitiousDevice)
                )
                {
                    fictitiousDevice.Promote(newExistence);
                    existed = DeviceExistence.Fictitious;
                    realDevices.Add(serial, fictitiousDevice);
                    return fictitiousDevice;
                }
                if (realDevices.TryGetValue(serial, out var realDevice))
                {
                    existed = realDevice.Existence;
                    // existed is read before the call, so it reflects the old existence.
                    realDevice.Promote(newExistence);
                    return realDevice;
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
                // Succeeds only while the Id 0 placeholder is the default; after one success every
                // later call returns false. Promote's write lock is an upgrade from this
                // upgradeable read.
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
