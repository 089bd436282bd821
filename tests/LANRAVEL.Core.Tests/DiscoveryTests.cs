/*
 * Creates symbolic links to /dev/null in the watched folder, named as USB device paths, and checks
 * how the DeviceManager turns them into devices. Links are grouped by their trailing serial, with
 * MI picking the app serial port and a PID without MI giving a bootloader port. The links are
 * deleted once seen, so other tests don't enumerate them.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LANRAVEL.Core;
using Xunit;

namespace LANRAVEL.Core.Tests
{
    [Collection("devices")]
    public class DiscoveryTests(EncoderFixture fixture)
    {
        [Fact]
        public async Task PortsAreGroupedByTheSerialOfTheirParentAndTypedByMiAndPid()
        {
            var links = new[] { "USB#VID_0483&PID_5743&MI_02#00000000ABC1", "USB#VID_0483&PID_5743&MI_04#00000000ABC1", "USB#VID_0483&PID_5742#00000000ABC2", "USB#VID_1234&PID_5742#00000000ABC3" }
                .Select(name => Path.Combine(EncoderFixture.Folder, name)).ToList();
            links.ForEach(link => File.CreateSymbolicLink(link, "/dev/null"));
            var manager = fixture.Manager;
            // Waits until the manager lists ABC2 and has set ABC1's second app port.
            await EncoderFixture.Until(() => manager.Any(device => device.Id == 0xABC2) && manager.GetDeviceBySerialNumber(0xABC1).AppSerial2PortName != null);
            links.ForEach(File.Delete);

            Assert.Equal("/dev/null", manager.GetDeviceBySerialNumber(0xABC2).BootloaderPortName);
            var app = manager.GetDeviceBySerialNumber("ABC1");
            // ABC1, which has only app interface ports, is found by its serial given as a string
            // but isn't enumerated.
            Assert.DoesNotContain(app, manager);
            Assert.Equal("/dev/null", app.AppSerial1PortName);
            // ABC3 has a different VID, so the same PID gives it no bootloader port.
            Assert.Null(manager.GetDeviceBySerialNumber(0xABC3).BootloaderPortName);
        }
    }
}
