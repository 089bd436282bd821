using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LANRAVEL.Core;
using Xunit;

namespace LANRAVEL.Core.Tests
{
    public class DiscoveryTests
    {
        [Fact]
        public async Task PortsAreGroupedByTheSerialOfTheirParentAndTypedByMiAndPid()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("LANRAVEL_DEVICE_FOLDER", folder);
            foreach (var name in new[] { "USB#VID_0483&PID_5743&MI_02#00000000ABC1", "USB#VID_0483&PID_5743&MI_04#00000000ABC1", "USB#VID_0483&PID_5742#00000000ABC2", "USB#VID_1234&PID_5742#00000000ABC3" })
                File.CreateSymbolicLink(Path.Combine(folder, name), "/dev/null");

            var manager = new DeviceManager();
            manager.Start();
            for (int i = 0; i < 50 && (manager.Count < 1 || manager.GetDeviceBySerialNumber(0xABC1).AppSerial2PortName == null); ++i)
                await Task.Delay(100);
            manager.Stop();

            var bootloading = Assert.Single(manager);
            Assert.Equal(0xABC2, bootloading.Id);
            Assert.Equal("/dev/null", bootloading.BootloaderPortName);
            var app = manager.GetDeviceBySerialNumber("ABC1");
            Assert.Equal("/dev/null", app.AppSerial1PortName);
            Assert.Equal("/dev/null", app.AppSerial2PortName);
            Assert.Null(manager.GetDeviceBySerialNumber(0xABC3).BootloaderPortName);
        }
    }
}
