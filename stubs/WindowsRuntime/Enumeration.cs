// Stand-in for the Windows Runtime's Windows.Devices.Enumeration. DeviceWatcher lists serial interfaces from the
// folder named by the LANRAVEL_DEVICE_FOLDER environment variable (default: <temp>/lanravel-devices): one symbolic
// link per interface, named after the Windows device instance id with '\' written as '#'
// (USB#VID_0483&PID_5743&MI_00#35680751DD7C), pointing at the tty.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        Unknown = 0,
        DeviceInterface = 1,
        DeviceContainer = 2,
        Device = 3,
    }

    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id, bool isEnabled, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            IsEnabled = isEnabled;
            Properties = properties;
        }

        public string Id { get; }

        public bool IsEnabled { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }

        internal static string Folder => Environment.GetEnvironmentVariable("LANRAVEL_DEVICE_FOLDER") ?? Path.Combine(Path.GetTempPath(), "lanravel-devices");

        // The parent of an interface ...&MI_xx\serial is the device ...\serial.
        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
            => new AsyncOperation<DeviceInformation>(_ => Task.FromResult(new DeviceInformation(deviceId, true, new Dictionary<string, object>
            {
                [@"System.Devices.Parent"] = Regex.Replace(deviceId, @"&MI_[0-9A-Fa-f]{2}", string.Empty),
            })));

        /// <summary>
        /// The additionalProperties and kind arguments are ignored, and only the numbers given for
        /// UsbVendorId and UsbProductId are read from the AQS filter. A filter that lacks either of
        /// them therefore matches no file in this stub, whereas Windows applies the whole AQS
        /// filter.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
            => new DeviceWatcher(aqsFilter);
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Properties = properties;
        }

        public string Id { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    public sealed class DeviceWatcher
    {
        private static readonly Regex nameFormat = new(@"^USB#VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})(&MI_[0-9A-Fa-f]{2})?#([0-9A-Za-z]+)$");
        private readonly HashSet<ushort> vendorIds;
        private readonly HashSet<ushort> productIds;
        private readonly Dictionary<string, bool> known = new();
        private CancellationTokenSource scanning;

        internal DeviceWatcher(string aqsFilter)
        {
            static HashSet<ushort> Ids(string filter, string property) => Regex
                .Matches(filter, property + @":=\(?([0-9]+(?:\s+OR\s+[0-9]+)*)\)?")
                .SelectMany(m => Regex.Matches(m.Groups[1].Value, "[0-9]+").Select(n => ushort.Parse(n.Value, CultureInfo.InvariantCulture)))
                .ToHashSet();
            vendorIds = Ids(aqsFilter, "UsbVendorId");
            productIds = Ids(aqsFilter, "UsbProductId");
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        /// <summary>
        /// This stub never raises Removed: a link that disappears gives Updated with
        /// System.Devices.InterfaceEnabled set to false instead, while Windows raises Removed when
        /// a device leaves the watched set.
        /// </summary>
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;

        public void Start()
        {
            scanning = new CancellationTokenSource();
            var token = scanning.Token;
            Task.Run(async () =>
            {
                Scan();
                EnumerationCompleted?.Invoke(this, null);
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(200, CancellationToken.None);
                    Scan();
                }
            });
        }

        /// <summary>
        /// Stop only cancels the token, and the scan loop notices it after its current 200 ms
        /// delay. Unlike the Windows DeviceWatcher, this stub has no Stopped event and no Status.
        /// </summary>
        public void Stop() => scanning?.Cancel();

        private void Scan()
        {
            var present = Directory.Exists(DeviceInformation.Folder)
                ? Directory.GetFiles(DeviceInformation.Folder).Where(path => File.ResolveLinkTarget(path, false) is { Exists: true })
                : Enumerable.Empty<string>();
            var seen = new HashSet<string>();
            foreach (var path in present)
            {
                var match = nameFormat.Match(Path.GetFileName(path));
                if (!match.Success
                    || !vendorIds.Contains(ushort.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)))
                    continue;
                var productId = ushort.Parse(match.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                if (!productIds.Contains(productId))
                    continue;
                seen.Add(path);
                if (!known.TryGetValue(path, out var enabled))
                {
                    known[path] = true;
                    Added?.Invoke(this, new DeviceInformation(path, true, new Dictionary<string, object>
                    {
                        [@"System.Devices.DeviceInstanceId"] = Path.GetFileName(path).Replace('#', '\\'),
                        [@"System.DeviceInterface.Serial.UsbProductId"] = productId,
                        [@"System.DeviceInterface.Serial.PortName"] = File.ResolveLinkTarget(path, true).FullName,
                    }));
                }
                else if (!enabled)
                {
                    SetEnabled(path, true);
                }
            }
            foreach (var path in known.Where(entry => entry.Value && !seen.Contains(entry.Key)).Select(entry => entry.Key).ToList())
                SetEnabled(path, false);
        }

        private void SetEnabled(string path, bool enabled)
        {
            known[path] = enabled;
            Updated?.Invoke(this, new DeviceInformationUpdate(path, new Dictionary<string, object>
            {
                [@"System.Devices.InterfaceEnabled"] = enabled,
            }));
        }
    }
}
