// Stand-in for the Windows Runtime's Windows.Devices.SerialCommunication.SerialDevice: the device id is the
// path that DeviceWatcher reports, and the port is opened through System.IO.Ports.
using System;
using System.IO.Ports;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.SerialCommunication
{
    public sealed class SerialDevice : IDisposable
    {
        private readonly SerialPort port;

        private SerialDevice(SerialPort port)
        {
            this.port = port;
            var adapter = new StreamAdapter(port.BaseStream);
            InputStream = adapter;
            OutputStream = adapter;
        }

        public static IAsyncOperation<SerialDevice> FromIdAsync(string deviceId) => new AsyncOperation<SerialDevice>(_ =>
        {
            // The baud rate is fixed at 115200, and a port that can't be opened makes Open throw,
            // whereas the Windows FromIdAsync gives null.
            var port = new SerialPort(deviceId, 115200);
            port.Open();
            return Task.FromResult(new SerialDevice(port));
        });

        public TimeSpan ReadTimeout
        {
            get => TimeSpan.FromMilliseconds(port.ReadTimeout);
            set => port.ReadTimeout = (int)value.TotalMilliseconds;
        }

        public IInputStream InputStream { get; }

        public IOutputStream OutputStream { get; }

        public string PortName => port.PortName;

        public void Dispose() => port.Dispose();
    }
}
