/*
 * Builds a PortInfo from a serial-port interface reported by the device watcher. It classifies the
 * port by USB product ID and interface number, works out the device serial number, and reads the
 * COM port name. Bootloader ports take the serial from their own instance ID. App-mode ports take
 * it from the parent USB device, which needs an extra async lookup. An unrecognized port becomes
 * PortType.Unknown with serial 0, and DeviceManager caches the result per interface ID.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace LANRAVEL.Core
{
    internal sealed record PortInfo(long Serial, string PortName, PortType PortType)
    {
        public static async Task<PortInfo> FromDeviceInformationAsync(DeviceInformation deviceInformation)
        {
            string deviceInstanceId = (string)deviceInformation.Properties["System.Devices.DeviceInstanceId"];
            ushort productId = (ushort)deviceInformation.Properties["System.DeviceInterface.Serial.UsbProductId"];

            // Only the app PID is split by interface number: MI 00, 02 and 04 map to the
            // management port and the two serial ports. Any other value, including -1 from a
            // failed parse, is Unknown.
            PortType portType =
                productId switch
                {
                    DeviceManager.PID_DFU => PortType.Bootloader,
                    DeviceManager.PID_APP =>
                        MIFromDeviceInstanceId(deviceInstanceId) switch
                        {
                            0 => PortType.AppManagement,
                            2 => PortType.AppSerial1,
                            4 => PortType.AppSerial2,
                            _ => PortType.Unknown,
                        },
                    _ => PortType.Unknown,
                };

            // For app mode, the serial number comes from the parent device; for bootloader, from the port itself,
            // and otherwise, provide nothing.
            long serial =
                portType switch
                {
                    PortType.AppManagement or PortType.AppSerial1 or PortType.AppSerial2 =>
                        SerialFromDeviceInstanceId(await GetParentAsync(deviceInformation)),
                    PortType.Bootloader => SerialFromDeviceInstanceId(deviceInstanceId),
                    _ => 0L
                };

            string portName = (string)deviceInformation.Properties["System.DeviceInterface.Serial.PortName"];

            return new PortInfo(serial, portName, portType);
        }

        private static readonly string[] parentProperties = new string[]
        {
            @"System.Devices.Parent"
        };

        private static async Task<string> GetParentAsync(DeviceInformation deviceInformation)
        {
            // Re-queries the interface's instance ID as a Device, asking only for Parent. The
            // parent is the composite USB device whose instance ID ends in the serial.
            DeviceInformation parentDeviceInformation =
                await DeviceInformation.CreateFromIdAsync(
                    (string)deviceInformation.Properties["System.Devices.DeviceInstanceId"],
                    parentProperties,
                    DeviceInformationKind.Device);
            return (string)parentDeviceInformation.Properties["System.Devices.Parent"];
        }

        private static int MIFromDeviceInstanceId(string deviceInstanceId)
        {
            // Points just past "MI_". For an ID containing "&MI_02", the two characters "02" parse
            // as hex to 2.
            int index = deviceInstanceId.IndexOf("MI_") + "MI_".Length;
            if (index < 0 ||
                !int.TryParse(deviceInstanceId.AsSpan(start: index, length: 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int mi))
            {
                return -1;
            }
            return mi;
        }

        /// <summary>
        /// Takes the third backslash-separated segment and parses it as hex; for the example below
        /// that gives 0x35680751DD7C. A missing segment or non-hex text leaves serial at 0.
        /// </summary>
        private static long SerialFromDeviceInstanceId(string deviceInstanceId)
        {
            // Parse:
            // USB\VID_0483&PID_5743\35680751DD7C
            long.TryParse(
                deviceInstanceId
                    .Split(
                        '\\',
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ElementAtOrDefault(2),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out long serial);
            return serial;
        }
    }
}
