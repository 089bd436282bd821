using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;

namespace LANRAVEL.Core
{
	/// <summary>
	/// Provides enumeration and notification of attached <see cref="Device"/>s.
	/// </summary>
	public sealed class DeviceManager : ReadOnlyObservableCollection<Device>
	{
		// VID of the driving hardware.
		internal const ushort VID = 0x0483;

		// PID of the driving hardware with STM32 Virtual Com Port firmware in Application mode.
		internal const ushort PID_APP = 0x5743;

		// PID of the driving hardware with STM32 Virtual Com Port firmware in DFU mode.
		internal const ushort PID_DFU = 0x5742;

		// Properties requested for each enumerated serial port.
		private static readonly string[] watcherProperties = new[]
		{
			@"System.DeviceInterface.Serial.PortName",
			@"System.DeviceInterface.Serial.UsbProductId"
		};

		/// <summary>
		/// Creates a <see cref="DeviceManager"/>.  Enumeration begins with <see cref="Start"/>.
		/// </summary>
		public DeviceManager() : base(new ObservableCollection<Device>())
		{
			// Watches COM port interfaces for the given vendor and either product ID. The braces
			// are doubled so string.Format emits literal braces. The IDs are formatted in decimal,
			// e.g. VID 0x0483 becomes 1155.
			watcher = DeviceInformation.CreateWatcher(
				string.Format(
					CultureInfo.InvariantCulture,
					@"System.Devices.InterfaceClassGuid:=""{{86E0D1E0-8089-11D0-9CE4-08003E301F73}}"" AND System.DeviceInterface.Serial.UsbVendorId:={0} AND System.DeviceInterface.Serial.UsbProductId:=({1} OR {2})",
					VID,
					PID_APP,
					PID_DFU),
				watcherProperties,
				DeviceInformationKind.DeviceInterface);

			watcher.Added += Watcher_Added;
			watcher.EnumerationCompleted += Watcher_EnumerationCompleted;
			watcher.Removed += Watcher_Removed;
			watcher.Updated += Watcher_Updated;
		}

		/// <summary>
		/// Starts enumerating devices.  See also <see cref="Stop"/>.
		/// </summary>
		public void Start() => watcher.Start();

		/// <summary>
		/// Stops enumerating devices.  See also <see cref="Start"/>.
		/// </summary>
		public void Stop() => watcher.Stop();

		/// <summary>
		/// Gets a device that has been enumerated by the manager by its serial number.
		/// </summary>
		/// <param name="serial">The serial number of the device to look for.</param>
		/// <returns>A device from the system with the matching serial number, or <c>null</c> if none was found.</returns>
		public Device GetDeviceBySerialNumber(long serial) => devices.Get(serial);

		/// <summary>
		/// Parses the serial as hexadecimal, e.g. "1A" is 26. An unparsable string leaves 0 and so
		/// returns the default device.
		/// </summary>
		public Device GetDeviceBySerialNumber(string serial)
		{
			long.TryParse(serial, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long numberSerial);
			return devices.Get(numberSerial);
		}

		/// <summary>
		/// A parse failure yields 0, and a 16-digit value with the top bit set, such as
		/// "FFFFFFFFFFFFFFFF", parses to -1. Both are rejected.
		/// </summary>
		public static bool IsValidSerialNumber(string serial)
		{
			long.TryParse(serial, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long numberSerial);
			return (numberSerial > 0);
		}

		/// <summary>
		/// Raised when the default device changes.
		/// </summary>
		public event EventHandler DefaultDeviceChanged;

		/// <summary>
		/// Raised when the collection is modified.
		/// </summary>
		public new event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged
		{
			// Re-exposes the base class's protected CollectionChanged event as public.
			add => base.CollectionChanged += value;
			remove => base.CollectionChanged -= value;
		}

		private readonly DeviceWatcher watcher;
		private readonly DeviceCollection devices = new();

		// We need to cache information about removed serial ports and
		// not use the DeviceWatcher .ParentDeviceId to be able to
		// rebuild the serial number from ports that are removed
		private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PortInfo> portInfos = new();

		/// <summary>
		/// async void handlers must catch everything, because an escaping exception would not be
		/// observed by any caller.
		/// </summary>
		private async void Watcher_Added(DeviceWatcher sender, DeviceInformation args)
		{
			try
			{
				await Watcher_AddedCore(args);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Watcher_AddedCore had unhandled exception");
			}
		}

		/// <summary>
		/// Caches per interface Id so Updated events, which carry no DeviceInformation, can still
		/// find the port's serial and type. Two concurrent adds of one Id may both build an entry;
		/// the last one stored wins.
		/// </summary>
		private async Task<PortInfo> GetPortInfoAsync(DeviceInformation deviceInformation)
		{
			if (!portInfos.TryGetValue(deviceInformation.Id, out PortInfo port))
			{
				portInfos[deviceInformation.Id] = port = await PortInfo.FromDeviceInformationAsync(deviceInformation);
			}
			return port;
		}

		/// <summary>
		/// Returns null for ports never seen by Added, e.g. ports ignored before being cached.
		/// </summary>
		private PortInfo GetPortInfo(DeviceInformationUpdate deviceInformationUpdate)
		{
			if (!portInfos.TryGetValue(deviceInformationUpdate.Id, out PortInfo port))
			{
				return null;
			}
			return port;
		}

		private async Task Watcher_AddedCore(DeviceInformation args)
		{
			// Get the data we need about this port
			PortInfo port = await GetPortInfoAsync(args);
			Log.Information(@"Watcher added serial port {Id} ({PortInfo})", args.Id, port);
			if (port.PortType == PortType.Unknown)
			{
				// We can ignore this one, not what we're interested in
				Log.Warning(@"Ignoring serial port {Id}", args.Id);
				return;
			}

			// Determine how this port looks right now
			DeviceExistence existence = port.PortType switch
			{
				// Real: This device is (potentially) real because this port is enabled.
				PortType.AppManagement or PortType.Bootloader when args.IsEnabled => DeviceExistence.Real,
				// Tentative: Not enough information to make a final determination at this time.
				_ => DeviceExistence.Tentative
			};

			// Create and/or promote this Device
			Device device = devices.Promote(port.Serial, existence, out DeviceExistence oldExistence);
			// Fictitious here means the collection held no live object for this serial before this
			// call.
			if (oldExistence == DeviceExistence.Fictitious)
			{
				// This was never seen before (create)
				Log.Information(@"Serial port {Port} belongs to new device {Device}", port, device.Id);
			}
			else
			{
				// This was seen before (promote)
				Log.Information(@"Serial port {Port} belongs to device {Device}", port, device.Id);
			}

			// If we need to promote it to the device list, get it done
			if (oldExistence < DeviceExistence.Real && existence == DeviceExistence.Real)
			{
				// Only a transition from below Real to Real adds to the list, so a device appears
				// once. The comparison depends on the DeviceExistence value order.
				Log.Debug(@"Device {Device} added to device list", device.Id);
				// Items is locked because watcher events can run concurrently.
				lock (Items) Items.Add(device);
			}

			// Typically this is the first port we'll see, so get some information from the port
			using CancellationTokenSource cts = new(6000);
			switch (port.PortType)
			{
				case PortType.AppManagement:
					// A device in Application mode has usbser.sys as the driver for the
					// Interface 0 (management) port
					device.AppManagementPortName = port.PortName;
					if (args.IsEnabled)
					{
						Log.Information(@"Serial port is active app management port; switching device to use it");
						SerialDevice port0 = await SerialDevice.FromIdAsync(args.Id).AsTask(cts.Token);
						device.SwitchManagementPort(port0, port.PortType);
						// Fires only for the first device promoted to default; later devices do
						// not raise the event.
						if (devices.TryPromoteToDefault(device.Id))
						{
							Log.Information(@"Device {Id} is the default device", device.Id);
							DefaultDeviceChanged?.Invoke(this, null);
						}
					}
					break;

				case PortType.AppSerial1:
					// The Interfaces 1 and 2 ports have usbccgp.sys as the driver, which
					// means that they are not a serial port and return ERROR_CANCELLED
					// when SerialDevice.FromIdAsync() is called.  Only the port name is
					// recorded here.
					device.AppSerial1PortName = port.PortName;
					break;

				case PortType.AppSerial2:
					// See Interface 1 note above.
					device.AppSerial2PortName = port.PortName;
					break;

				case PortType.Bootloader:
					// Often, this will be the management port of a device that is in DFU mode, but it can be the app manager port as well
					device.BootloaderPortName = port.PortName;
					if (args.IsEnabled)
					{
						Log.Information(@"Serial port is active bootloader port; switching device to use it");
						SerialDevice port0 = await SerialDevice.FromIdAsync(args.Id).AsTask(cts.Token);
						device.SwitchManagementPort(port0, port.PortType);
						if (devices.TryPromoteToDefault(device.Id))
						{
							Log.Information(@"Device {Id} is the default device", device.Id);
							DefaultDeviceChanged?.Invoke(this, null);
						}
					}
					break;
			}
		}

		private void Watcher_EnumerationCompleted(DeviceWatcher sender, object args) =>
			Log.Information(@"Watcher reports initial enumeration completed");

		private void Watcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args) =>
			// Logic for this operation can't be here since our deviceIdToSerial/etc
			// structure won't get the DeviceInformationKind of the removed device.
			Log.Information(@"Watcher reports {Id} removed", args.Id);

		private async void Watcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
		{
			try
			{
				await Watcher_UpdatedCore(args);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Watcher_UpdatedCore had unhandled exception");
			}
		}

		private async Task Watcher_UpdatedCore(DeviceInformationUpdate args)
		{
			// Get the data we need about this port
			PortInfo port = GetPortInfo(args);
			if (port == null)
			{
				Log.Error(@"Watcher updated an unknown serial port {Id}; ignoring", args.Id);
				return;
			}

			// Is this an implicit update containing no properties?
			if (!args.Properties.TryGetValue(@"System.Devices.InterfaceEnabled", out object isEnabledObject))
			{
				Log.Debug(@"Watcher updated serial port {Id} but InterfaceEnabled is unchanged; ignoring", args.Id);
				return;
			}

			// Log this even in non-debug builds since we want to reveal this information
			// late in production for telemetry reasons
			bool isEnabled = (bool)isEnabledObject;
			Log.Information(@"Watcher reports InterfaceEnabled={InterfaceEnabled} for {Id} {Port}", isEnabled, args.Id, port);

			// The pattern binds tighter than &&, so this reads as isEnabled && (type is
			// AppManagement or Bootloader).
			DeviceExistence existence = (isEnabled && port.PortType is PortType.AppManagement or PortType.Bootloader) ?
				// Real: This device is (potentially) real because this port is enabled.
				DeviceExistence.Real :
				// Tentative: This isn't the management port
				DeviceExistence.Tentative;

			// Find/create the new Device
			Device device = devices.Promote(port.Serial, existence, out DeviceExistence oldExistence);
			if (existence > oldExistence)
			{
				Log.Information(@"Device {Device} promoted to {New} (was {Old})", device.Id, existence, oldExistence);
			}

			// Promote this device if it's real and it wasn't already in the list
			if (oldExistence < DeviceExistence.Real && existence == DeviceExistence.Real)
			{
				Log.Debug(@"Device {Device} added to device list", device.Id);
				lock (Items) Items.Add(device);
			}

			// Do whatever else needs to happen
			switch (port.PortType)
			{
				case PortType.AppManagement:
					if (isEnabled)
					{
						Log.Information(@"App management port has become active; switching device to use it");

						// This will fail in various ways if the port is still cached, and will block...
						// We can loosen up if we find we need to.
						SerialDevice port0 = await SerialDevice.FromIdAsync(args.Id);
						device.SwitchManagementPort(port0, port.PortType);
						if (devices.TryPromoteToDefault(device.Id))
						{
							Log.Information(@"Device {Id} is the default device", device.Id);
							DefaultDeviceChanged?.Invoke(this, null);
						}
					}
					else
					{
						// A disabled port only stops the device when its current mode shows it was
						// using that port's kind.
						switch (device.Mode)
						{
							case DeviceMode.ConnectingToApp:
							case DeviceMode.App:
								// This device is likely gone
								Log.Information(@"App management port has become inactive; notifying device");
								device.StopManagementPort();
								break;

							default:
								// The device probably switched the port
								Log.Information(@"App management port has become inactive but device was not using it; ignoring");
								break;
						}
					}
					break;

				case PortType.Bootloader:
					if (isEnabled)
					{
						Log.Information(@"Bootloader port has become active; switching device to use it");

						// This will fail in various ways if the port is still cached, and will block...
						// We can loosen up if we find we need to.
						SerialDevice port0 = await SerialDevice.FromIdAsync(args.Id);
						device.SwitchManagementPort(port0, port.PortType);
						if (devices.TryPromoteToDefault(device.Id))
						{
							Log.Information(@"Device {Id} is the default device", device.Id);
							DefaultDeviceChanged?.Invoke(this, null);
						}
					}
					else
					{
						switch (device.Mode)
						{
							case DeviceMode.Bootloader:
							case DeviceMode.UpdatingApp:
							case DeviceMode.UpdatingFpga:
							case DeviceMode.FinalizingUpdate:
								// This device is likely gone
								Log.Information(@"Bootloader port has become inactive; notifying device");
								device.StopManagementPort();
								break;

							default:
								// The device probably switched the port
								Log.Information(@"Bootloader port has become inactive but device was not using it; ignoring");
								break;
						}
					}
					break;
			}
		}

		/// <summary>
		/// A new contextual logger is built on each access.
		/// </summary>
		private static Serilog.ILogger Log => Serilog.Log.ForContext<DeviceManager>();
	}
}
