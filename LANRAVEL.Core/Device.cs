/*
 * Represents one connected unit and keeps a live model of it over a serial management port that is
 * either the running application's port or the bootloader's port. SwitchManagementPort creates the
 * matching port object and a background worker for it, and the worker or the first Notify frames
 * move Mode to App or Bootloader. Notify frames flow through RunningDevicePortReceiver into three
 * byte blocks (Annunciators, Defaults, Networking), whose receive callbacks raise PropertyChanged
 * for every property mapped to a changed index by the NotifyOn…Changed attributes. Property
 * setters write into those blocks, and the set callbacks send the changed ranges to the device and
 * then re-read the block. Async operations such as updates, mode switches and default loads wait
 * on ModeChanged, DefaultsChanged or NetworkingChanged through TaskCompletionSource signals.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.SerialCommunication;

namespace LANRAVEL.Core
{
    /// <summary>
    /// Disposing cancels managementPortCTS, which ends the version poll loop and, through the
    /// linked per-port token, the current port worker; that worker's continuation then disposes the
    /// port object.
    /// </summary>
    public sealed class Device : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Target address handed to the bootloader port with the app.bin image; the FPGA image uses
        /// FPGA_BASE_ADDRESS instead.
        /// </summary>
        private const uint APP_BASE_ADDRESS = 0x0200_0000;
        /// <summary>
        /// Entry names looked up in the update zip; a package may hold either, both or neither, and
        /// a missing entry is skipped with a log line.
        /// </summary>
        private const string APP_NAME = "app.bin";
        private const uint FPGA_BASE_ADDRESS = 0x0000_0000;
        private const string FPGA_NAME = "fpga.bin";

        private bool disposedValue;
        /// <summary>
        /// Holds either a RunningDevicePort or a BootloadingDevicePort; the two typed accessors
        /// cast it and throw InvalidModeException when it is null or of the other kind.
        /// </summary>
        private IDisposable managementPort;
        private long _id;
        private DeviceMode _mode;
        private string _appManagementPortName;
        private string _appSerial1PortName;
        private string _appSerial2PortName;
        private string _bootloaderPortName;
        /// <summary>
        /// Lives for the whole Device and is cancelled only by Dispose; it is the parent of every
        /// per-port token and the token used for the fire-and-forget set requests.
        /// </summary>
        private CancellationTokenSource managementPortCTS = new CancellationTokenSource();
        /// <summary>
        /// Replaced on every port switch; cancelling it is what ends the previous port's worker
        /// and, through CleanupFactory, disposes that port.
        /// </summary>
        private CancellationTokenSource managementPortTaskCTS;
        /// <summary>
        /// Web defaults match JSON property names case-insensitively with camelCase naming, so a
        /// field such as "app" fills VersionResponse.App.
        /// </summary>
        private readonly static JsonSerializerOptions versionSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        /// <summary>
        /// The three byte blocks mirrored from the device; every public status and settings
        /// property below reads a fixed index in one of them.
        /// </summary>
        private readonly Annunciators Annunciators;
        private readonly Networking Networking;
        private readonly Defaults Defaults;
        /// <summary>
        /// Cleared whenever an app port is attached and set by RunningDevicePortReceiver on the
        /// first Defaults or Networking Notify; ResetRunningDevicePort keeps polling until both are
        /// true.
        /// </summary>
        private bool resetDefaultsReceived;
        private bool resetNetworkReceived;
        public const string Hex = "0123456789ABCDEF";

        /// <summary>
        /// Starts the version poll loop, which runs until Dispose cancels managementPortCTS; the
        /// version reply is not returned here but arrives later as a Notify Version frame.
        /// </summary>
        internal Device(long id, DeviceExistence existence)
        {
            // Annunciators gets only a receive callback because its properties are read-only;
            // Networking and Defaults also get a set callback that pushes local edits to the
            // device.
            Annunciators = new Annunciators(OnAnnunciatorsReceived);
            Networking = new Networking(OnNetworkingReceived, OnNetworkingSet);
            Defaults = new Defaults(OnDefaultsReceived, OnDefaultsSet);
            Id = id;
            Existence = existence;
            // Because the token is passed to Task.Run, a Device disposed before the task starts
            // never runs the loop.
            Task.Run(async () =>
            {
                var cancellationToken = managementPortCTS.Token;
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // The delay takes no token, so after Dispose the loop can still sleep up
                        // to one second before WaitForMode observes the cancellation and the loop
                        // exits.
                        await Task.Delay(1000);
                        // Returns at once while Mode is App; in any other mode it blocks until a
                        // mode change reaches App, so no version requests go out to a bootloader
                        // or a disconnected unit.
                        await WaitForMode(DeviceMode.App, cancellationToken);
                        await RunningDevicePort.SendGetVersionAsync(cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including InvalidModeException when the port object changed
                        // kind, is only logged and the loop tries again after the next delay.
                        Log.Debug(ex, "Exception in version poll worker");
                    }
                }
            }, managementPortCTS.Token);
        }

        private BootloadingDevicePort BootloadingDevicePort => managementPort as BootloadingDevicePort ?? throw new InvalidModeException(Mode, DeviceMode.Bootloader);
        /// <summary>
        /// Opens the zip, records the entry sizes in UpdateProgress, forces bootloader mode, writes
        /// app.bin then fpga.bin, and finally asks the bootloader to start the app and waits until
        /// the app handshake sets Mode to App. Disposing the ZipArchive in finally also disposes
        /// the caller's stream, since the archive is created without leaveOpen.
        /// </summary>
        public async Task DownloadUpdatePackageAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            Log.Information("Reading update package");

            // Clearing progress before the archive is read lets a bound UI show an empty bar even
            // if the zip turns out to be unreadable.
            UpdateProgress.Reset(0, 0);
            OnPropertyChanged(nameof(UpdateProgress));

            var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            try
            {
                var appEntry = archive.GetEntry(APP_NAME);
                var fpgaEntry = archive.GetEntry(FPGA_NAME);
                // Length is the uncompressed size as a long, cast to uint; a missing entry
                // contributes 0, so a package with only app.bin resets progress as (appLength, 0).
                var appLength = (uint)(appEntry?.Length ?? 0);
                var fpgaLength = (uint)(fpgaEntry?.Length ?? 0);
                UpdateProgress.Reset(appLength, fpgaLength);
                OnPropertyChanged(nameof(UpdateProgress));

                // Works from either mode: if the unit is already in the bootloader, the
                // RunningDevicePort accessor throws inside EnterBootloaderAsync, that exception is
                // swallowed, and WaitForMode returns at once.
                await EnterBootloaderAsync(cancellationToken);

                Log.Information("Downloading update package");

                if (appEntry != null)
                {
                    Log.Information("Downloading app update, {Length} bytes", appLength);
                    // Mode is set before the transfer so bound views and ResetFpgaAsync see the
                    // update phase; ResetFpgaAsync routes UpdatingApp to the bootloader port.
                    Mode = DeviceMode.UpdatingApp;
                    // AsTask bridges the port's asynchronous download to a Task with cancellation
                    // and progress; each reported position is stored in UpdateProgress and a
                    // change event is raised for the whole UpdateProgress object.
                    await BootloadingDevicePort.DownloadImageAsync(appEntry.Open(), APP_BASE_ADDRESS).AsTask(cancellationToken, new Progress<uint>(position =>
                    {
                        UpdateProgress.AppDownloaded = position;
                        OnPropertyChanged(nameof(UpdateProgress));
                    }));
                }
                else
                {
                    Log.Information("No app update in package");
                }

                if (fpgaEntry != null)
                {
                    Log.Information("Downloading FPGA update, {Length} bytes", fpgaLength);
                    Mode = DeviceMode.UpdatingFpga;
                    await BootloadingDevicePort.DownloadImageAsync(fpgaEntry.Open(), FPGA_BASE_ADDRESS).AsTask(cancellationToken, new Progress<uint>(position =>
                    {
                        UpdateProgress.FpgaDownloaded = position;
                        OnPropertyChanged(nameof(UpdateProgress));
                    }));
                }
                else
                {
                    Log.Information("No FPGA update in package");
                }

                Log.Information("Update complete; rebooting into app");
                // FinalizingUpdate covers the gap between the exit request and the app port's
                // handshake, which EnterAppAsync waits for.
                Mode = DeviceMode.FinalizingUpdate;
                await EnterAppAsync(cancellationToken);
            }
            finally
            {
                archive?.Dispose();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public UpdateProgress UpdateProgress { get; } = new UpdateProgress();

        /// <summary>
        /// Polls the bootloader for its version until one reply succeeds, then sets Mode to
        /// Bootloader and parks until the port is switched away. Unlike the app port, the
        /// bootloader port returns the version string directly from the call. The parked task ends
        /// as Canceled, which makes CleanupFactory log a requested stop and dispose the port.
        /// </summary>
        private async Task BootloadingDevicePortWorker(CancellationToken cancellationToken)
        {
            // A 10 s overall timer shared by all attempts, linked into each attempt's token.
            using var timeoutCTS = new CancellationTokenSource(10000);
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var pollCTS = new CancellationTokenSource(500);
                // Each attempt is cancelled by whichever fires first: the port-switch token, the
                // 10 s timer, or its own 500 ms timer.
                using var pollLinkedCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCTS.Token, pollCTS.Token);
                try
                {
                    var rawVersion = await BootloadingDevicePort.SendGetVersionAsync(pollLinkedCTS.Token);
                    ReceiveVersion(rawVersion);
                    break;
                }
                catch (Exception ex)
                {
                    // Failed or timed-out attempts are logged at verbose level and retried
                    // immediately; only the outer token ends the loop by throwing.
                    Log.Verbose(ex, "Exception in BootloadingDevicePortWorker's reset loop; ignoring");
                }
            }

            Log.Information("Management port ready");
            Mode = DeviceMode.Bootloader;

            // The completion source is only ever cancelled, so awaiting it keeps the worker alive
            // exactly until the port-switch token fires.
            var completionSource = new TaskCompletionSource();
            using var registration = cancellationToken.Register(() => completionSource.SetCanceled(cancellationToken));
            await completionSource.Task;
        }

        /// <summary>
        /// Set-once identifier: any non-zero value locks it, and a further assignment throws;
        /// assigning 0 leaves it settable.
        /// </summary>
        public long Id
        {
            get => _id;
            internal set
            {
                if (_id != 0)
                {
                    throw new InvalidOperationException("Id has already been set");
                }
                _id = value;
                OnPropertyChanged();
            }
        }

        public DeviceExistence Existence { get; private set; }

        /// <summary>
        /// Only moves Existence upward in enum order; an equal or lower value is ignored without
        /// raising a change event.
        /// </summary>
        internal void Promote(DeviceExistence newExistence)
        {
            if (Existence < newExistence)
            {
                Log.Information("Device promoted to {Existence}", newExistence);
                Existence = newExistence;
                OnPropertyChanged(nameof(Existence));
            }
        }

        /// <summary>
        /// The setter raises ModeChanged and PropertyChanged on every assignment, even when the
        /// value is unchanged; WaitForMode handlers re-check Mode themselves.
        /// </summary>
        public DeviceMode Mode
        {
            get => _mode;
            private set
            {
                Log.Information("Mode is now {NewMode} (was {OldMode})", value, _mode);
                _mode = value;
                ModeChanged?.Invoke(this, null);
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Private signal used only by WaitForMode; it fires before PropertyChanged so internal
        /// waiters resume first.
        /// </summary>
        private event EventHandler ModeChanged;

        public string AppManagementPortName
        {
            get => _appManagementPortName;
            internal set
            {
                _appManagementPortName = value;
                OnPropertyChanged();
            }
        }

        public string AppSerial1PortName
        {
            get => _appSerial1PortName;
            internal set
            {
                _appSerial1PortName = value;
                OnPropertyChanged();
            }
        }

        public string AppSerial2PortName
        {
            get => _appSerial2PortName;
            internal set
            {
                _appSerial2PortName = value;
                OnPropertyChanged();
            }
        }

        public string BootloaderPortName
        {
            get => _bootloaderPortName;
            internal set
            {
                _bootloaderPortName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// PortType.Unknown reaches the default branch: the old worker is cancelled, Mode becomes
        /// Disconnected and no new port is created.
        /// </summary>
        internal void StopManagementPort() => SwitchManagementPort(null, PortType.Unknown);

        /// <summary>
        /// Cancels the previous port's worker, creates a fresh linked token, and starts the worker
        /// that fits the new port type. The old port object is disposed by its own worker's
        /// continuation rather than here, so it is released only after that worker has stopped.
        /// </summary>
        internal void SwitchManagementPort(SerialDevice serialDevice, PortType portType)
        {
            // Builds a continuation bound to one specific port object, so disposal hits the port
            // that worker owned even if managementPort has since been replaced.
            Action<Task> CleanupFactory(IDisposable port) => antecedent =>
            {
                // If we called the handler, then the CancellationToken fired, which means
                // we were cancelled or lost connection (Windows cancels communications before removal)
                if (antecedent.IsCanceled)
                {
                    Log.Debug(antecedent.Exception, "Management port task stopped due to request");
                }
                else if (antecedent.IsFaulted)
                {
                    // InnerExceptions is checked as a whole: if any inner exception carries a
                    // different HResult the stop is logged as an error, and only when every one
                    // carries that value is it logged at debug level as a detach.
                    if (antecedent.Exception.InnerExceptions.Any(ex => ex.HResult != -2147023901))
                    {
                        Log.Error(antecedent.Exception, "Management port task had unhandled exception");
                    }
                    else
                    {
                        Log.Debug(antecedent.Exception, "Management port task stopped due to port detach");
                    }
                }
                else
                {
                    Log.Debug("Management port task stopped with status {Status}", antecedent.Status);
                }
                port?.Dispose();
            };

            if (serialDevice != null)
            {
                Log.Information("Switching management port (new port type {PortType}); stopping old management port task", portType);
            }
            else
            {
                Log.Information("Disconnecting management port; stopping old management port task");
            }
            // Cancel comes before Dispose so the old worker sees its token fire; the new source is
            // created afterwards and is never the one cancelled here.
            managementPortTaskCTS?.Cancel();
            managementPortTaskCTS?.Dispose();
            // Linking to managementPortCTS means Dispose also stops whichever worker this token is
            // handed to.
            managementPortTaskCTS = CancellationTokenSource.CreateLinkedTokenSource(managementPortCTS.Token);

            switch (portType)
            {
                case PortType.AppManagement:
                    // Mode is ConnectingToApp until RunningDevicePortReceiver sees the first
                    // Networking or Defaults Notify and switches it to App.
                    Mode = DeviceMode.ConnectingToApp;
                    // Clearing both flags makes ResetRunningDevicePort request the two blocks
                    // again for the new connection.
                    resetDefaultsReceived = false;
                    resetNetworkReceived = false;
                    // The port gets the receiver callback and the per-port token; its
                    // ReceiveWorkerTask ending is what triggers cleanup for this port.
                    managementPort = new RunningDevicePort(serialDevice, RunningDevicePortReceiver, managementPortTaskCTS.Token);
                    RunningDevicePort.ReceiveWorkerTask.ContinueWith(CleanupFactory(managementPort));
                    // The reset runs without being awaited; only a faulted reset is logged, while
                    // a cancelled one, for example after a quick port switch, passes silently.
                    ResetRunningDevicePort(managementPortTaskCTS.Token).ContinueWith(task => Log.Error(task.Exception, "Management port reset failed"), TaskContinuationOptions.OnlyOnFaulted);
                    break;
                case PortType.Bootloader:
                    // The bootloader worker itself moves Mode on to Bootloader after its first
                    // successful version reply.
                    Mode = DeviceMode.ConnectingToBootloader;
                    managementPort = new BootloadingDevicePort(serialDevice);
                    BootloadingDevicePortWorker(managementPortTaskCTS.Token).ContinueWith(CleanupFactory(managementPort));
                    break;
                default:
                    Mode = DeviceMode.Disconnected;
                    break;
            }
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Filled by ReceiveVersion; each is "XX" when the reply omits that field or is the JSON
        /// literal null.
        /// </summary>
        public string AppVersion { get; private set; }

        public string BootloaderVersion { get; private set; }

        public string FpgaVersion { get; private set; }

        /// <summary>
        /// Sends the bootloader's exit command and waits until Mode is App. Only cancellation
        /// propagates; other failures, including InvalidModeException when the current port is the
        /// app port, are swallowed so the call degrades to waiting for App. With a token that never
        /// fires it waits for as long as the unit stays out of app mode.
        /// </summary>
        public async Task EnterAppAsync(CancellationToken cancellationToken)
        {
            try
            {
                await BootloadingDevicePort.SendExitDfuModeAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // ignore other exceptions. the worker task will drop the connection,
                // and if we were in the right state and the device supports it, it will
                // switch to app mode automatically.
            }
            await WaitForMode(DeviceMode.App, cancellationToken);
        }

        /// <summary>
        /// Mirror of EnterAppAsync: asks the running app to enter DFU mode and waits until the
        /// bootloader worker reports Mode Bootloader; called while already in the bootloader, it
        /// returns as soon as WaitForMode sees the matching mode.
        /// </summary>
        public async Task EnterBootloaderAsync(CancellationToken cancellationToken)
        {
            try
            {
                await RunningDevicePort.SendEnterDfuModeAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // ignore other exceptions. the worker task will drop the connection,
                // and if we were in the right state and the device supports it, it will
                // switch to bootloader mode automatically.
            }
            await WaitForMode(DeviceMode.Bootloader, cancellationToken);
        }

        /// <summary>
        /// Completes when Mode equals the requested mode, or fails with TaskCanceledException when
        /// the token fires first.
        /// </summary>
        private async Task WaitForMode(DeviceMode mode, CancellationToken cancellationToken)
        {
            var signal = new TaskCompletionSource();
            using var registration = cancellationToken.Register(() => signal.TrySetCanceled(cancellationToken));
            void ModeChanged(object sender, EventArgs e)
            {
                if (Mode == mode)
                {
                    signal.TrySetResult();
                }
            }
            // Subscribing before reading Mode closes the gap in which a change could happen
            // between the check and the subscription and be missed.
            this.ModeChanged += ModeChanged;
            try
            {
                // When the mode already matches, the method returns normally even if the token is
                // already cancelled, because the cancelled signal is never awaited.
                if (Mode != mode)
                {
                    await signal.Task;
                }
            }
            finally
            {
                this.ModeChanged -= ModeChanged;
            }
        }

        /// <summary>
        /// Picks the port that can carry an FPGA reset from the current Mode. During
        /// ConnectingToApp, EnterAppAsync effectively just waits for the app handshake, since the
        /// bootloader accessor throws and that is swallowed; any mode not listed goes through
        /// EnterBootloaderAsync first and then uses the bootloader port.
        /// </summary>
        public async Task ResetFpgaAsync(CancellationToken cancellationToken)
        {
            switch (Mode)
            {
                case DeviceMode.ConnectingToApp:
                    await EnterAppAsync(cancellationToken);
                    await RunningDevicePort.SendFpgaResetAsync(cancellationToken);
                    break;

                case DeviceMode.App:
                    await RunningDevicePort.SendFpgaResetAsync(cancellationToken);
                    break;

                case DeviceMode.Bootloader:
                case DeviceMode.UpdatingApp:
                case DeviceMode.UpdatingFpga:
                case DeviceMode.FinalizingUpdate:
                    await BootloadingDevicePort.SendFpgaResetAsync(cancellationToken);
                    break;

                default:
                    await EnterBootloaderAsync(cancellationToken);
                    await BootloadingDevicePort.SendFpgaResetAsync(cancellationToken);
                    break;
            }
        }

        /// <summary>
        /// Positional record filled from the version JSON; Bl2 takes precedence over Bootloader
        /// when both are present.
        /// </summary>
        private record VersionResponse(string App, string Bootloader, string Bl2, string Fpga);
        /// <summary>
        /// Example: {"app":"1.4","bootloader":"0.9"} gives AppVersion "1.4", BootloaderVersion
        /// "0.9" and FpgaVersion "XX"; adding "bl2":"2.0" would make BootloaderVersion "2.0".
        /// </summary>
        private void ReceiveVersion(string raw)
        {
            Log.Debug("Received version string {Version}", raw);
            var json = JsonSerializer.Deserialize<VersionResponse>(raw, versionSerializerOptions);
            AppVersion = json?.App ?? "XX";
            OnPropertyChanged(nameof(AppVersion));
            BootloaderVersion = json?.Bl2 ?? json?.Bootloader ?? "XX";
            OnPropertyChanged(nameof(BootloaderVersion));
            FpgaVersion = json?.Fpga ?? "XX";
            OnPropertyChanged(nameof(FpgaVersion));
        }

        /// <summary>
        /// A new anonymous object on every access, so each log line carries the mode and versions
        /// as they are at that moment.
        /// </summary>
        private object LogContext => new
        {
            Id,
            Mode,
            AppVersion,
            BootloaderVersion,
            FpgaVersion
        };
        /// <summary>
        /// Built per use rather than cached, which is what lets LogContext reflect the current
        /// state in every message.
        /// </summary>
        private Serilog.ILogger Log => Serilog.Log.ForContext<Device>().ForContext("Device", LogContext, destructureObjects: true);

        /// <summary>
        /// Only the first call does work; cancellation comes before Dispose so the poll loop and
        /// the port worker observe the token, and the field is nulled afterwards.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    managementPortCTS?.Cancel();
                    managementPortCTS?.Dispose();
                }

                managementPortCTS = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Throws InvalidModeException naming the current mode and App whenever managementPort is
        /// null or a bootloader port.
        /// </summary>
        private RunningDevicePort RunningDevicePort => managementPort as RunningDevicePort ?? throw new InvalidModeException(Mode, DeviceMode.App);

        /// <summary>
        /// Raised when a setter in the Defaults group changes a defaults property or a getter receives the value.
        /// A change here is roughly equivalent to receiving a Notify and raising the appropriate property change events.
        /// </summary>
        public event EventHandler DefaultsChanged;

        /// <summary>
        /// Raised when a setter in the Networking group changes a networking property or a getter receives the value.
        /// A change here is roughly equivalent to receiving a Notify and raising the appropriate property change events.
        /// </summary>
        public event EventHandler NetworkingChanged;

        #region Annunciators

        /// <summary>
        /// Lists the annunciator byte indices a property reads, so a Receive that touches any of
        /// them raises that property's change event.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
        private sealed class NotifyOnAnnunciatorsChangedAttribute : Attribute
        {
            public NotifyOnAnnunciatorsChangedAttribute(params int[] indices)
            {
                Indices = indices;
            }

            public int[] Indices { get; }
        }
        /// <summary>
        /// Built once per type by reflection: entry i holds the names of public instance properties
        /// whose attribute lists i. For example, entry 6 is CurrentField1Mode and
        /// CurrentField1Port, and entry 1 holds the six byte-1 flags plus all four current-field
        /// properties. A public property without the attribute never gets change events from
        /// received data.
        /// </summary>
        private static readonly string[][] annunciatorsProperties = Enumerable
            .Range(0, Annunciators.LENGTH)
            .Select(i => typeof(Device)
                .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Select(p => new { p, attr = p.GetCustomAttribute<NotifyOnAnnunciatorsChangedAttribute>() })
                .Where(a => a.attr?.Indices.Contains(i) == true)
                .Select(a => a.p.Name)
                .ToArray())
            .ToArray();
        /// <summary>
        /// Receives the indices Annunciators reports as changed and raises one PropertyChanged per
        /// mapped property.
        /// </summary>
        private void OnAnnunciatorsReceived(IEnumerable<int> indices)
        {
            NotifyPropertiesChanged(indices, annunciatorsProperties);
        }

        [NotifyOnAnnunciatorsChanged(0)]
        public bool USB1 => (Annunciators[0] & 1) > 0; //USB Connected 1, per app doc

        [NotifyOnAnnunciatorsChanged(0)]
        public bool USB2 => (Annunciators[0] & 2) > 0; //USB Connected 2, per app doc

        [NotifyOnAnnunciatorsChanged(0)]
        public bool Serial1 => (Annunciators[0] & 4) > 0; //Serial connection 1 seen, per app doc

        [NotifyOnAnnunciatorsChanged(0)]
        public bool Serial2 => (Annunciators[0] & 8) > 0; //Serial connection 2 seen, per app doc

        [NotifyOnAnnunciatorsChanged(0)]
        public bool Ethernet1 => (Annunciators[0] & 16) > 0; //Ethernet connection 1 seen, per app doc

        [NotifyOnAnnunciatorsChanged(0)]
        public bool Ethernet2 => (Annunciators[0] & 32) > 0; //Ethernet connection 2 seen, per app doc

        /// <summary>
        /// Mask 63 covers bits 0–5, the USB, serial and Ethernet bits; for byte 0 = 0b0100_0100
        /// (Power1 and Serial1) the masked value is 4, so this is true.
        /// </summary>
        [NotifyOnAnnunciatorsChanged(0)]
        public bool ActiveData => (Annunciators[0] & 63) > 0; //Indicates any of the USB, Serial and Ethernet connections are active

        [NotifyOnAnnunciatorsChanged(0)]
        public bool Power1 => (Annunciators[0] & 64) > 0; //Power input 1 active, per app doc

        [NotifyOnAnnunciatorsChanged(0)]
        public bool Power2 => (Annunciators[0] & 128) > 0; //Power input 2 active, per app doc


        /// <summary>
        /// Byte 1 bits 4 and 5 (values 16 and 32) are not read by any property.
        /// </summary>
        [NotifyOnAnnunciatorsChanged(1)]
        public bool AudioPresent => (Annunciators[1] & 1) > 0;

        [NotifyOnAnnunciatorsChanged(1)]
        public bool USBAudio => (Annunciators[1] & 2) > 0;

        [NotifyOnAnnunciatorsChanged(1)]
        public bool PlayerConnected => (Annunciators[1] & 4) > 0;

        [NotifyOnAnnunciatorsChanged(1)]
        public bool Encode => (Annunciators[1] & 8) > 0;

        [NotifyOnAnnunciatorsChanged(1)]
        public bool XDS => (Annunciators[1] & 64) > 0;

        [NotifyOnAnnunciatorsChanged(1)]
        public bool Test => (Annunciators[1] & 128) > 0;


        /// <summary>
        /// Bits 5–6 shifted down give 0–3; for byte 2 = 0xC5 (1100_0101) this yields 2, VideoLocked
        /// is true from bit 7, and VideoFormat is the low five bits, 5.
        /// </summary>
        [NotifyOnAnnunciatorsChanged(2)]
        public VideoStandards VideoStandard => (VideoStandards)((byte)(Annunciators[2] & 0b1_1_0_0000) >> 5);

        [NotifyOnAnnunciatorsChanged(2)]
        public bool VideoLocked => (Annunciators[2] & 0b1000_0000) > 0;

        [NotifyOnAnnunciatorsChanged(2)]
        public VideoFormats VideoFormat => (VideoFormats)(byte)(Annunciators[2] & 0b0001_1111);


        [NotifyOnAnnunciatorsChanged(3)]
        public bool LiftEnable => (Annunciators[3] & 1) > 0;

        [NotifyOnAnnunciatorsChanged(3)]
        public bool Bypass => (Annunciators[3] & 2) > 0;

        [NotifyOnAnnunciatorsChanged(3)]
        public bool DecodeSwitch => (Annunciators[3] & 4) > 0;

        [NotifyOnAnnunciatorsChanged(3)]
        public bool Field1Switch => (Annunciators[3] & 8) > 0; // from app doc (Field Select Switch (Active Low)= Fld1)

        [NotifyOnAnnunciatorsChanged(3)]
        public bool GPI5 => (Annunciators[3] & 16) > 0;

        [NotifyOnAnnunciatorsChanged(3)]
        public bool GPI6 => (Annunciators[3] & 32) > 0;

        [NotifyOnAnnunciatorsChanged(3)]
        public bool GPI7 => (Annunciators[3] & 64) > 0;

        [NotifyOnAnnunciatorsChanged(3)]
        public bool GPI8 => (Annunciators[3] & 128) > 0;

        /// <summary>
        /// True for any non-zero byte 3, so the LiftEnable, Bypass, DecodeSwitch and Field1Switch
        /// bits count as well as GPI5–GPI8.
        /// </summary>
        [NotifyOnAnnunciatorsChanged(3)]
        public bool GPI => Annunciators[3] > 0;


        [NotifyOnAnnunciatorsChanged(4)]
        public bool Fault1 => (Annunciators[4] & 1) > 0; // from app doc (No Video on XDS Input 1)

        [NotifyOnAnnunciatorsChanged(4)]
        public bool Fault2 => (Annunciators[4] & 2) > 0; // from app doc (No Video on XDS Input 2)

        [NotifyOnAnnunciatorsChanged(4)]
        public bool Fault3 => (Annunciators[4] & 4) > 0; // from app doc (No Video on XDS Input 3)

        [NotifyOnAnnunciatorsChanged(4)]
        public bool FaultBridge => (Annunciators[4] & 8) > 0;

        [NotifyOnAnnunciatorsChanged(4)]
        public bool Reencode0 => (Annunciators[4] & 16) > 0;

        [NotifyOnAnnunciatorsChanged(4)]
        public bool Reencode1 => (Annunciators[4] & 32) > 0;

        /// <summary>
        /// Mask 0b111 counts only Fault1–Fault3; FaultBridge and the two re-encode bits do not make
        /// this true.
        /// </summary>
        [NotifyOnAnnunciatorsChanged(4)]
        public bool ActiveFaults => (Annunciators[4] & 0b1_1_1) > 0;

        /// <summary>
        /// Derives a field's displayed mode from its mode, port and invalid bytes plus shared
        /// annunciator and defaults state. Precedence: Bypass, then Test, then the no-port rules
        /// (bridge logic, then a mode table), then a non-zero invalid byte forcing Null, then the
        /// with-port mode table. Fld is 0 for field 1 and 1 for field 2 and selects which re-encode
        /// bit applies.
        /// </summary>
        private CurrentFieldMode ComputeCurrentFieldMode(byte Fld, byte currentMode, byte currentPort, byte isInvalid)
        {
            if (Bypass)
            {
                return CurrentFieldMode.RemoteBypass;
            }

            if (Test)
            {
                return CurrentFieldMode.Test;
            }

            // With no encoder port and BridgeMode non-zero, modes 0–2 become Reencode when the
            // field's re-encode bit is set and Bridge otherwise; e.g. mode 1, Fld 0, Reencode0
            // clear gives Bridge, not Reencode.
            if (currentPort == (byte)EncoderPort.None)
            {
                if (BridgeMode > 0 && currentMode < 3 && Fld == 0 && Reencode0)
                {
                    return CurrentFieldMode.Reencode;
                }
                if (BridgeMode > 0 && currentMode < 3 && Fld == 1 && Reencode1)
                {
                    return CurrentFieldMode.Reencode;
                }

                if (BridgeMode > 0 && currentMode < 3 && Fld == 0 && !Reencode0)
                {
                    return CurrentFieldMode.Bridge;
                }
                if (BridgeMode > 0 && currentMode < 3 && Fld == 1 && !Reencode1)
                {
                    return CurrentFieldMode.Bridge;
                }

                // Reached with no port when BridgeMode is zero, the mode is 3 or above, or Fld is
                // neither 0 nor 1; unknown mode values show as None.
                return currentMode switch
                {
                    0 => CurrentFieldMode.None,
                    1 => CurrentFieldMode.Reencode,
                    2 => CurrentFieldMode.Null,
                    3 => CurrentFieldMode.Test,
                    4 => CurrentFieldMode.RemoteBypass,
                    _ => CurrentFieldMode.None,
                };
            }

            // Applies only when a port is assigned; the no-port branch above never looks at the
            // invalid byte.
            if (isInvalid != 0)
            {
                return CurrentFieldMode.Null;
            }

            // The same mode byte means different things here: 0 is Bypass rather than None, 3 is
            // Ready rather than Test, and 4 is Insert unless the field's re-encode bit turns it
            // into Reencode.
            return currentMode switch
            {
                4 => Fld == 0 && Reencode0 ? CurrentFieldMode.Reencode :
                     Fld == 1 && Reencode1 ? CurrentFieldMode.Reencode :
                     CurrentFieldMode.Insert,
                0 => CurrentFieldMode.Bypass,
                1 => CurrentFieldMode.Reencode,
                2 => CurrentFieldMode.Null,
                3 => CurrentFieldMode.Ready,
                5 => CurrentFieldMode.Newswire2,
                6 => CurrentFieldMode.Newswire3,
                _ => CurrentFieldMode.None,
            };
        }

        /// <summary>
        /// Bytes 1, 3 and 4 supply the Test, Bypass and re-encode bits; bytes 5–7 are field 1's
        /// mode, port and invalid flag, and field 2 uses bytes 8–10.
        /// </summary>
        [NotifyOnAnnunciatorsChanged(1, 3, 4, 5, 6, 7)]
        public CurrentFieldMode CurrentField1Mode
        {
            get => ComputeCurrentFieldMode(0, Annunciators[5], Annunciators[6], Annunciators[7]);
        }

        [NotifyOnAnnunciatorsChanged(1, 3, 4, 8, 9, 10)]
        public CurrentFieldMode CurrentField2Mode
        {
            get => ComputeCurrentFieldMode(1, Annunciators[8], Annunciators[9], Annunciators[10]);
        }

        /// <summary>
        /// The raw port byte cast to EncoderPort with no range check.
        /// </summary>
        [NotifyOnAnnunciatorsChanged(1, 3, 6)]
        public EncoderPort CurrentField1Port => (EncoderPort)Annunciators[6];

        [NotifyOnAnnunciatorsChanged(1, 3, 9)]
        public EncoderPort CurrentField2Port => (EncoderPort)Annunciators[9];

        #endregion

        #region Defaults

        /// <summary>
        /// Same scheme as the annunciator attribute, but indexing the Defaults block.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
        private sealed class NotifyOnDefaultsChangedAttribute : Attribute
        {
            public NotifyOnDefaultsChangedAttribute(params int[] indices)
            {
                Indices = indices;
            }

            public int[] Indices { get; }
        }
        /// <summary>
        /// For example, entry 10 maps to ER1Mode and ER1Port, and entry 18 to VChipRatingNames,
        /// VChipAdvisory, VChipRating, VChipFlag and AvailableVChipFlags, so one received byte
        /// refreshes every view derived from it.
        /// </summary>
        private static readonly string[][] defaultsProperties = Enumerable
            .Range(0, Defaults.LENGTH)
            .Select(i => typeof(Device)
                .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Select(p => new { p, attr = p.GetCustomAttribute<NotifyOnDefaultsChangedAttribute>() })
                .Where(a => a.attr?.Indices.Contains(i) == true)
                .Select(a => a.p.Name)
                .ToArray())
            .ToArray();
        /// <summary>
        /// DefaultsChanged is raised before the per-property events; the LoadFactory, LoadUser and
        /// SaveUser waits complete on it.
        /// </summary>
        private void OnDefaultsReceived(IEnumerable<int> indices)
        {
            DefaultsChanged?.Invoke(this, null);
            NotifyPropertiesChanged(indices, defaultsProperties);
        }

        /// <summary>
        /// Sends each changed range as its own set request, then requests the whole block so the
        /// device's Notify reports what it actually stored. GetOffsetAndLength resolves each range
        /// against the block length, and the segment is cut from data at the same offset, so data
        /// is the full block image; e.g. range 22..24 sends bytes 22 and 23 with offset 22. Any
        /// failure stops the loop, skips the re-read and is only logged, because an async void
        /// method has no caller to receive it.
        /// </summary>
        private async void OnDefaultsSet(IEnumerable<Range> ranges, byte[] data)
        {
            try
            {
                foreach (var range in ranges)
                {
                    var (offset, length) = range.GetOffsetAndLength(Defaults.Length);
                    var chunk = new ArraySegment<byte>(data, offset, length);
                    await RunningDevicePort.SendSetDefaultsAsync(offset, chunk, managementPortCTS.Token);
                }
                await RunningDevicePort.SendGetDefaultsAsync(managementPortCTS.Token);

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to set defaults on device; discarding remaining changes");
            }
        }

        /// <summary>
        /// Writes one value by DataId instead of through the Defaults block, so the local byte
        /// stays as it was until the device sends a Notify; errors are only logged.
        /// </summary>
        private async void SendSetData(DataId id, byte datum)
        {
            try
            {
                await RunningDevicePort.SendSetDataAsync(id, datum, managementPortCTS.Token);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to set {DataId} on device", id);
            }
        }

        /// <summary>
        /// Serial1 and Serial2 swap; every other value, including None, maps to Serial1.
        /// </summary>
        private static EncoderPort OtherPort(EncoderPort thisPort)
        {
            switch (thisPort)
            {
                case EncoderPort.Serial1:
                    return EncoderPort.Serial2;
                case EncoderPort.Serial2:
                    return EncoderPort.Serial1;
                default:
                    return EncoderPort.Serial1;
            }
        }

        /// <summary>
        /// Writes the port byte (0) and the mode byte (1) together. If the current mode needs a
        /// port, choosing None drops the mode to Passthrough; if it does not, choosing a port
        /// raises it to Ready. Example: Field1Mode Passthrough and a new port Serial2 stores
        /// (Serial2, Ready).
        /// </summary>
        [NotifyOnDefaultsChanged(0)]
        public EncoderPort Field1Port
        {
            get => (EncoderPort)Defaults[0];
            set
            {
                EncoderMode PortModeSuggestion() => portfulModes.Contains(Field1Mode)
                    ? (value == EncoderPort.None ? EncoderMode.Passthrough : Field1Mode)
                    : (value != EncoderPort.None ? EncoderMode.Ready : Field1Mode);

                var mode = PortModeSuggestion();
                // Two fields may not share a port, so field 2 is released first: the Field2Mode
                // setter stores (None, Passthrough) and the explicit Set repeats it. Assigning
                // None while field 2 also has None takes this branch too.
                if (value == Field2Port)
                {
                    Field2Mode = EncoderMode.Passthrough; // this will reset Field2Port to None
                    Defaults.Set(2, (byte)EncoderPort.None, (byte)Field2Mode);
                }
                Defaults.Set(0, (byte)value, (byte)mode);
            }
        }

        /// <summary>
        /// A mode that needs a port keeps field 1's port, or when it has none takes OtherPort of
        /// field 2's port: field 2 on Serial1 gives Serial2, and Serial2 or None gives Serial1. Any
        /// other mode stores port None; bytes 0 and 1 are written together.
        /// </summary>
        [NotifyOnDefaultsChanged(1)]
        public EncoderMode Field1Mode
        {
            get => (EncoderMode)Defaults[1];
            set
            {
                EncoderPort PortSuggestion() => portfulModes.Contains(value)
                    ? (Field1Port == EncoderPort.None
                        ? OtherPort(Field2Port) // if possible, take over field 2's port.
                        : Field1Port) // if field 1 already has a port, use it
                    : EncoderPort.None; //if we're setting a modeless mode, disable our port.
                var port = PortSuggestion();
                Defaults.Set(0, (byte)port, (byte)value);
            }
        }

        /// <summary>
        /// Mirror of Field1Port on bytes 2 and 3, releasing field 1 when the new port matches its
        /// port.
        /// </summary>
        [NotifyOnDefaultsChanged(2)]
        public EncoderPort Field2Port
        {
            get => (EncoderPort)Defaults[2];
            set
            {
                EncoderMode PortModeSuggestion() => portfulModes.Contains(Field2Mode)
                    ? (value == EncoderPort.None ? EncoderMode.Passthrough : Field2Mode)
                    : (value != EncoderPort.None ? EncoderMode.Ready : Field2Mode);

                var mode = PortModeSuggestion();
                if (value == Field1Port)
                {
                    Field1Mode = EncoderMode.Passthrough; // this will reset Field1Port to None
                    Defaults.Set(0, (byte)EncoderPort.None, (byte)Field1Mode);
                }
                Defaults.Set(2, (byte)value, (byte)mode);
            }
        }

        /// <summary>
        /// Mirror of Field1Mode on bytes 2 and 3, deriving the fallback port from field 1's port.
        /// </summary>
        [NotifyOnDefaultsChanged(3)]
        public EncoderMode Field2Mode
        {
            get => (EncoderMode)Defaults[3];
            set
            {
                EncoderPort PortSuggestion() => portfulModes.Contains(value)
                    ? (Field2Port == EncoderPort.None
                        ? OtherPort(Field1Port) // if possible, take over field 1's port.
                        : Field2Port) // if field 2 already has a port, use it
                    : EncoderPort.None; //if we're setting a modeless mode, disable our port.
                var port = PortSuggestion();
                Defaults.Set(2, (byte)port, (byte)value);
            }
        }

        /// <summary>
        /// One-byte setting: the enum is stored as its byte value with no range check, and most
        /// properties below follow the same pattern.
        /// </summary>
        [NotifyOnDefaultsChanged(4)]
        public TranscoderChannel Service1Channel
        {
            get => (TranscoderChannel)Defaults[4];
            set => Defaults[4] = (byte)value;
        }

        [NotifyOnDefaultsChanged(5)]
        public TranscoderLanguage Service1Language
        {
            get => (TranscoderLanguage)Defaults[5];
            set => Defaults[5] = (byte)value;
        }

        [NotifyOnDefaultsChanged(6)]
        public TranscoderChannel Service2Channel
        {
            get => (TranscoderChannel)Defaults[6];
            set => Defaults[6] = (byte)value;
        }

        [NotifyOnDefaultsChanged(7)]
        public TranscoderLanguage Service2Language
        {
            get => (TranscoderLanguage)Defaults[7];
            set => Defaults[7] = (byte)value;
        }

        [NotifyOnDefaultsChanged(8)]
        public BaudRate Serial1Baud
        {
            get => (BaudRate)Defaults[8];
            set => Defaults[8] = (byte)value;
        }

        [NotifyOnDefaultsChanged(9)]
        public BaudRate Serial2Baud
        {
            get => (BaudRate)Defaults[9];
            set => Defaults[9] = (byte)value;
        }

        /// <summary>
        /// S1 and S2 swap; every other value maps to S1.
        /// </summary>
        private static ERport OtherEth(ERport thisEth)
        {
            switch (thisEth)
            {
                case ERport.S1:
                    return ERport.S2;
                case ERport.S2:
                    return ERport.S1;
                default:
                    return ERport.S1;
            }
        }

        /// <summary>
        /// Byte 10 packs mode and port: 0 is off, 1 + p is Rs and 4 + p is Rd, where p is the
        /// ERport's numeric value; the getter maps 4–6 to 2, 1–3 to 1 and 0 to 0. The setter does
        /// not keep the current port: it uses S1, or OtherEth of ER2's port when ER2 is active,
        /// then clears byte 29 values that collide with the chosen port. Setting None still runs
        /// these checks with S1.
        /// </summary>
        [NotifyOnDefaultsChanged(10)]
        public ERmode ER1Mode
        {
            get => (ERmode)(Defaults[10] > 3 ? 2 : Defaults[10] > 0 ? 1 : 0);
            set
            {
                var port = ERport.S1;
                if ((byte)value > 0)
                {
                    // 10/11 and D46 should be mutually exclusive
                    if (Defaults[46] > 0)
                    {
                        Defaults.Set(46, (byte)0);
                    }
                    if (Defaults[11] > 0)
                    {
                        port = OtherEth(ER2Port);
                    }
                }
                // A port value of 0 conflicts with byte 29 value 2 and port S2 with value 3; byte
                // 29 values 4 and 6 are cleared whenever ER1 is turned on.
                if ((byte)port == 0 && Defaults[29] == 2)
                {
                    Defaults.Set(29, (byte)0);
                }
                if (port == ERport.S2 && Defaults[29] == 3)
                {
                    Defaults.Set(29, (byte)0);
                }
                if ((byte)value != 0)
                {
                    if (Defaults[29] == 4 || Defaults[29] == 6)
                    {
                        Defaults.Set(29, (byte)0);
                    }
                }
                Defaults.Set(10, value == ERmode.Rd ? (byte)(4 + (byte)port) : value == ERmode.Rs ? (byte)(1 + (byte)port) : (byte)0);
            }
        }

        /// <summary>
        /// Stores the port with the current ER1 mode, so while ER1Mode is off byte 10 becomes 0 and
        /// the chosen port is not kept. Example: ER1Mode Rs and a port value of 2 store 3, which
        /// clears byte 29 if it holds 2, 3, 4 or 6.
        /// </summary>
        [NotifyOnDefaultsChanged(10)]
        public ERport ER1Port
        {
            get => (ERport)(Defaults[10] > 3 ? Defaults[10] - 4 : Defaults[10] > 0 ? Defaults[10] - 1 : 0);
            set
            {
                // D10 and D11 must not be set to the same port
                if (value == ER2Port || value == ERport.Both)
                {
                    // so set the other one to none
                    ER2Mode = ERmode.None;
                    Defaults.Set(11, (byte)0);
                }
                Defaults[10] = ER1Mode == ERmode.Rd ? (byte)(4 + (byte)value) : ER1Mode == ERmode.Rs ? (byte)(1 + (byte)value) : (byte)0;
                // Byte 10 values 1, 3, 4 and 6 are port values 0 and 2 and collide with byte 29
                // value 2; values 2, 3, 5 and 6 are port values 1 and 2 and collide with value 3.
                if (Defaults[10] == 1 || Defaults[10] == 3 || Defaults[10] == 4 || Defaults[10] == 6)
                {
                    if (Defaults[29] == 2)
                    {
                        Defaults.Set(29, (byte)ERmode.None);
                    }
                }
                if (Defaults[10] == 2 || Defaults[10] == 3 || Defaults[10] == 5 || Defaults[10] == 6)
                {
                    if (Defaults[29] == 3)
                    {
                        Defaults.Set(29, (byte)ERmode.None);
                    }
                }
                if (Defaults[10] > 0)
                {
                    if (Defaults[29] == 4 || Defaults[29] == 6)
                    {
                        Defaults.Set(29, (byte)ERmode.None);
                    }
                }
            }
        }

        /// <summary>
        /// Same packing as ER1Mode on byte 11, choosing OtherEth of ER1's port when ER1 is active.
        /// Unlike ER1Mode it clears byte 29 values 5 and 6 on every call, including when turning
        /// ER2 off.
        /// </summary>
        [NotifyOnDefaultsChanged(11)]
        public ERmode ER2Mode
        {
            get => (ERmode)(Defaults[11] > 3 ? 2 : Defaults[11] > 0 ? 1 : 0);
            set
            {
                var port = ERport.S1;
                if ((byte)value > 0)
                {
                    // 10/11 and D46 should be mutually exclusive
                    if (Defaults[46] > 0)
                    {
                        Defaults.Set(46, (byte)0);
                    }
                    if (Defaults[10] > 0)
                    {
                        port = OtherEth(ER1Port);
                    }
                }
                if ((byte)port == 0 && Defaults[29] == 2)
                {
                    Defaults.Set(29, (byte)0);
                }
                if (port == ERport.S2 && Defaults[29] == 3)
                {
                    Defaults.Set(29, (byte)0);
                }

                if (Defaults[29] == 5 || Defaults[29] == 6)
                {
                    Defaults.Set(29, (byte)0);
                }
                Defaults.Set(11, value switch
                {
                    ERmode.Rd => (byte)(4 + (byte)port),
                    ERmode.Rs => (byte)(1 + (byte)port),
                    _ => (byte)0,
                });
            }
        }

        /// <summary>
        /// Checks the requested port rather than the stored byte and clears byte 29 before writing
        /// byte 11. Port value 0 or Both clears value 2, S2 or Both clears value 3; values 4–6 are
        /// left alone.
        /// </summary>
        [NotifyOnDefaultsChanged(11)]
        public ERport ER2Port
        {
            get => (ERport)(Defaults[11] > 3 ? Defaults[11] - 4 : Defaults[11] > 0 ? Defaults[11] - 1 : 0);
            set
            {
                if (value == ER1Port || value == ERport.Both)
                {
                    // so set the other one to none
                    ER1Mode = ERmode.None;
                    Defaults.Set(10, (byte)0);
                }
                if ((byte)value == 0 || value == ERport.Both)
                {
                    if (Defaults[29] == 2)
                    {
                        Defaults.Set(29, (byte)ERmode.None);
                    }
                }
                if (value == ERport.S2 || value == ERport.Both)
                {
                    if (Defaults[29] == 3)
                    {
                        Defaults.Set(29, (byte)ERmode.None);
                    }
                }
                Defaults[11] = ER2Mode == ERmode.Rd ? (byte)(4 + (byte)value) : ER2Mode == ERmode.Rs ? (byte)(1 + (byte)value) : (byte)0;
            }
        }

        /// <summary>
        /// The int is truncated to a byte, so 300 would be stored as 44.
        /// </summary>
        [NotifyOnDefaultsChanged(12)]
        public int CdpInsertionLine
        {
            get => Defaults[12];
            set => Defaults[12] = (byte)value;
        }

        [NotifyOnDefaultsChanged(13)]
        public OtherFieldMode OtherFieldMode
        {
            get => (OtherFieldMode)Defaults[13];
            set => Defaults[13] = (byte)value;
        }

        [NotifyOnDefaultsChanged(14)]
        public SDEncodingMode SDEncodingMode
        {
            get => (SDEncodingMode)Defaults[14];
            set => Defaults[14] = (byte)value;
        }

        /// <summary>
        /// Inverted storage: 0 means enabled and any non-zero byte reads as disabled; bytes 16 and
        /// 17 below use the same convention.
        /// </summary>
        [NotifyOnDefaultsChanged(15)]
        public bool Cea608CaptionEnabled
        {
            get => Defaults[15] == 0;
            set => Defaults[15] = value ? (byte)0 : (byte)1;
        }

        [NotifyOnDefaultsChanged(16)]
        public bool Cea708CaptionEnabled
        {
            get => Defaults[16] == 0;
            set => Defaults[16] = value ? (byte)0 : (byte)1;
        }

        [NotifyOnDefaultsChanged(17)]
        public bool CdpDescriptorEnabled
        {
            get => Defaults[17] == 0;
            set => Defaults[17] = value ? (byte)0 : (byte)1;
        }

        /// <summary>
        /// The name list follows the advisory in byte 18; an advisory outside the five known values
        /// yields an empty list.
        /// </summary>
        [NotifyOnDefaultsChanged(18)]
        public IList<string> VChipRatingNames
        {
            get
            {
                return VChipAdvisory switch
                {
                    VChipAdvisory.Disabled => disabledRatingNames,
                    VChipAdvisory.Mpa => mpaRatingNames,
                    VChipAdvisory.Ustv => ustvRatingNames,
                    VChipAdvisory.CanadianEnglish => canadianEnglishRatingNames,
                    VChipAdvisory.CanadianFrench => canadianFrenchRatingNames,
                    _ => Array.Empty<string>(),
                };
            }
        }
        private readonly static string[] disabledRatingNames = new[] { "None" };
        private readonly static string[] mpaRatingNames = new[] { "NA", "G", "PG", "PG-13", "R", "NC-17", "X", "NR" };
        private readonly static string[] ustvRatingNames = new[] { "None", "TV-Y", "TV-Y7", "TV-G", "TV-PG", "TV-14", "TV-MA" };
        private readonly static string[] canadianEnglishRatingNames = new[] { "E", "C", "C8p", "G", "PG", "14p", "18p" };
        private readonly static string[] canadianFrenchRatingNames = new[] { "E", "G", "8ans", "13ans", "16ans", "18ans" };

        /// <summary>
        /// Writes bytes 18–20 together and only when the advisory really changes. The rating is
        /// reset to 0, and because AvailableVChipFlagsForRating has no entry for rating 0, the
        /// masked flag byte always becomes 0.
        /// </summary>
        [NotifyOnDefaultsChanged(18, 19, 20)]
        public VChipAdvisory VChipAdvisory
        {
            get => (VChipAdvisory)Defaults[18];
            set
            {
                if (Defaults[18] != (byte)value)
                {
                    var availableFlags = AvailableVChipFlagsForRating(value, 0);
                    Defaults.Set(18, (byte)value, 0, (byte)((byte)VChipFlag & (byte)availableFlags));
                }
            }
        }

        /// <summary>
        /// Writes bytes 19 and 20 together, keeping only flags the new rating allows. Example:
        /// under Ustv with flags V|S, rating 6 keeps V|S, rating 2 keeps V, and rating 3 clears
        /// both.
        /// </summary>
        [NotifyOnDefaultsChanged(18, 19, 20)]
        public int VChipRating
        {
            get => Defaults[19];
            set
            {
                if (Defaults[19] != (byte)value)
                {
                    var availableFlags = AvailableVChipFlagsForRating(VChipAdvisory, value);
                    Defaults.Set(19, (byte)value, (byte)((byte)VChipFlag & (byte)availableFlags));
                }
            }
        }

        [NotifyOnDefaultsChanged(18, 19, 20)]
        public VChipFlag VChipFlag
        {
            get => (VChipFlag)Defaults[20];
            // Flags the current advisory and rating do not allow are dropped silently rather than
            // rejected.
            set => Defaults[20] = (byte)((byte)value & (byte)AvailableVChipFlags);
        }

        [NotifyOnDefaultsChanged(18, 19)]
        public VChipFlag AvailableVChipFlags => AvailableVChipFlagsForRating(VChipAdvisory, VChipRating);

        /// <summary>
        /// Only four US TV ratings carry content flags; every other pair, including any Canadian or
        /// MPA rating, allows none.
        /// </summary>
        private static VChipFlag AvailableVChipFlagsForRating(VChipAdvisory advisory, int rating) => (advisory, rating) switch
        {
            (VChipAdvisory.Ustv, 2) => VChipFlag.V,
            (VChipAdvisory.Ustv, 4) => VChipFlag.V | VChipFlag.S | VChipFlag.L | VChipFlag.D,
            (VChipAdvisory.Ustv, 5) => VChipFlag.V | VChipFlag.S | VChipFlag.L | VChipFlag.D,
            (VChipAdvisory.Ustv, 6) => VChipFlag.V | VChipFlag.S | VChipFlag.L,
            _ => default,
        };

        [NotifyOnDefaultsChanged(21)]
        public bool TsidEnabled
        {
            get => Defaults[21] != 0;
            set => Defaults[21] = value ? (byte)1 : (byte)0;
        }

        /// <summary>
        /// Little-endian over bytes 22–23: 0x1234 stores 0x34 in byte 22 and 0x12 in byte 23.
        /// </summary>
        [NotifyOnDefaultsChanged(22, 23)]
        public ushort Tsid
        {
            get => (ushort)(Defaults[22] | (Defaults[23] << 8));
            set => Defaults.Set(22, (byte)(value & 0xFF), (byte)(value >> 8));
        }

        [NotifyOnDefaultsChanged(24)]
        public BypassSetting BypassSetting
        {
            get => (BypassSetting)Defaults[24];
            set => Defaults[24] = (byte)value;
        }

        [NotifyOnDefaultsChanged(25)]
        public LiftLines LiftLines
        {
            get => (LiftLines)Defaults[25];
            set => Defaults[25] = (byte)value;
        }

        [NotifyOnDefaultsChanged(26)]
        public DecoderOutputSource DecoderOutputSource
        {
            get => (DecoderOutputSource)Defaults[26];
            set => Defaults[26] = (byte)value;
        }

        [NotifyOnDefaultsChanged(27)]
        public DecoderOutputCC DecoderOutputCC
        {
            get => (DecoderOutputCC)Defaults[27];
            set => Defaults[27] = (byte)value;
        }

        [NotifyOnDefaultsChanged(28)]
        public DataRecoveryMode DataRecoveryMode
        {
            get => (DataRecoveryMode)Defaults[28];
            set => Defaults[28] = (byte)value;
        }

        /// <summary>
        /// Clears whatever already uses the chosen port before storing byte 29. Serial1 turns off
        /// ER entries in bytes 10/11 whose value is 1, 3, 4 or 6 (port values 0 and 2) and byte 46;
        /// Serial2 turns off values 2, 3, 5 or 6 and byte 46. Ethernet1 turns off ER1, Ethernet2
        /// turns off E2Mode and ER2, and BothEthrnt turns off all three; any other value is stored
        /// without clearing.
        /// </summary>
        [NotifyOnDefaultsChanged(29)]
        public DataRecoveryPort DataRecoveryPort
        {
            get => (DataRecoveryPort)Defaults[29];
            set
            {
                if (value == DataRecoveryPort.Serial1)
                {
                    if (Defaults[10] == 1 || Defaults[10] == 3 || Defaults[10] == 4 || Defaults[10] == 6)
                    {
                        Defaults.Set(10, (byte)0);
                    }
                    if (Defaults[11] == 1 || Defaults[11] == 3 || Defaults[11] == 4 || Defaults[11] == 6)
                    {
                        Defaults.Set(11, (byte)0);
                    }
                    if (Defaults[46] > 0)
                    {
                        Defaults.Set(46, (byte)0);
                    }
                }
                if (value == DataRecoveryPort.Serial2)
                {
                    if (Defaults[10] == 2 || Defaults[10] == 3 || Defaults[10] == 5 || Defaults[10] == 6)
                    {
                        Defaults.Set(10, (byte)0);
                    }
                    if (Defaults[11] == 2 || Defaults[11] == 3 || Defaults[11] == 5 || Defaults[11] == 6)
                    {
                        Defaults.Set(11, (byte)0);
                    }
                    if (Defaults[46] > 0)
                    {
                        Defaults.Set(46, (byte)0);
                    }
                }
                if (value == DataRecoveryPort.Ethernet1)
                {
                    if (Defaults[10] > 0)
                    {
                        Defaults.Set(10, (byte)0);
                    }
                }
                if (value == DataRecoveryPort.Ethernet2)
                {
                    if (Defaults[41] > 0)
                    {
                        Defaults.Set(41, (byte)0);
                    }
                    if (Defaults[11] > 0)
                    {
                        Defaults.Set(11, (byte)0);
                    }
                }
                if (value == DataRecoveryPort.BothEthrnt)
                {
                    if (Defaults[41] > 0)
                    {
                        Defaults.Set(41, (byte)0);
                    }
                    if (Defaults[11] > 0)
                    {
                        Defaults.Set(11, (byte)0);
                    }
                    if (Defaults[10] > 0)
                    {
                        Defaults.Set(10, (byte)0);
                    }
                }
                Defaults[29] = (byte)value;
            }
        }

        [NotifyOnDefaultsChanged(30)]
        public FontItalics FontItalics
        {
            get => (FontItalics)Defaults[30];
            set => Defaults[30] = (byte)value;
        }

        [NotifyOnDefaultsChanged(31)]
        public FontUnderline FontUnderline
        {
            get => (FontUnderline)Defaults[31];
            set => Defaults[31] = (byte)value;
        }

        [NotifyOnDefaultsChanged(32)]
        public FontBold FontBold
        {
            get => (FontBold)Defaults[32];
            set => Defaults[32] = (byte)value;
        }

        [NotifyOnDefaultsChanged(33)]
        public Color ForegroundColor
        {
            get => (Color)Defaults[33];
            set => Defaults[33] = (byte)value;
        }

        [NotifyOnDefaultsChanged(34)]
        public Opacity ForegroundOpacity
        {
            get => (Opacity)Defaults[34];
            set => Defaults[34] = (byte)value;
        }

        [NotifyOnDefaultsChanged(35)]
        public Color BackgroundColor
        {
            get => (Color)Defaults[35];
            set => Defaults[35] = (byte)value;
        }

        [NotifyOnDefaultsChanged(36)]
        public Opacity BackgroundOpacity
        {
            get => (Opacity)Defaults[36];
            set => Defaults[36] = (byte)value;
        }

        [NotifyOnDefaultsChanged(37)]
        public Color WindowColor
        {
            get => (Color)Defaults[37];
            set => Defaults[37] = (byte)value;
        }

        [NotifyOnDefaultsChanged(38)]
        public Opacity WindowOpacity
        {
            get => (Opacity)Defaults[38];
            set => Defaults[38] = (byte)value;
        }

        [NotifyOnDefaultsChanged(39)]
        public IgnoredCommands IgnoredCommands
        {
            get => (IgnoredCommands)Defaults[39];
            set => Defaults[39] = (byte)value;
        }

        [NotifyOnDefaultsChanged(40)]
        public BypassCommand BypassCommand
        {
            get => (BypassCommand)Defaults[40];
            set => Defaults[40] = (byte)value;
        }

        /// <summary>
        /// Turning E2Mode on while ER2 is active clears ER2 and adjusts byte 29: value 5 becomes 4
        /// and value 6 becomes 0. With ER2 off, or when E2Mode is set to 0, byte 29 is left as it
        /// is.
        /// </summary>
        [NotifyOnDefaultsChanged(41)]
        public EthMode E2Mode
        {
            get => (EthMode)Defaults[41];
            set
            {
                if ((byte)value > 0 && Defaults[11] > 0)
                {
                    // D11 should be zero the moment D41 gets a value
                    if (Defaults[11] > 0)
                    {
                        Defaults.Set(11, (byte)0);
                    }
                    // Possible we change the data capture to ethernet 1
                    if (Defaults[29] == 5) Defaults.Set(29, 4);
                    // Otherwise disable the two ethernet data capture
                    if (Defaults[29] == 6) Defaults.Set(29, (byte)0);
                }

                Defaults.Set(41, (byte)value);
            }
        }

        [NotifyOnDefaultsChanged(42)]
        public AudioMultiplexing AudioMultiplexing
        {
            get => (AudioMultiplexing)Defaults[42];
            set => Defaults[42] = (byte)value;
        }

        [NotifyOnDefaultsChanged(43)]
        public IncomingCaption IncomingCaption
        {
            get => (IncomingCaption)Defaults[43];
            set => Defaults[43] = (byte)value;
        }

        [NotifyOnDefaultsChanged(44)]
        public int AudioVolume
        {
            get => Defaults[44];
            set => Defaults[44] = (byte)value;
        }

        [NotifyOnDefaultsChanged(45)]
        public EmbeddedAudioChannel EmbeddedAudioChannel
        {
            get => (EmbeddedAudioChannel)Defaults[45];
            set => Defaults[45] = (byte)value;
        }

        /// <summary>
        /// Any write, including 0, clears byte 29 when it holds 2 or 3.
        /// </summary>
        [NotifyOnDefaultsChanged(46)]
        public S2S Ser2Ser
        {
            get => (S2S)Defaults[46];
            set
            {
                if (Defaults[29] == 2 || Defaults[29] == 3)
                    Defaults.Set(29, (byte)0);
                Defaults[46] = (byte)value;
            }
        }

        [NotifyOnDefaultsChanged(47)]
        public DecodeVid DecodeVid
        {
            get => (DecodeVid)Defaults[47];
            set => Defaults[47] = (byte)value;
        }

        /// <summary>
        /// Stored one lower than shown: byte 0 reads as 1, and 1–256 round-trip; assigning 0 wraps
        /// to byte 255 and reads back as 256.
        /// </summary>
        [NotifyOnDefaultsChanged(48)]
        public int ActTimer
        {
            get => Defaults[48] + 1;
            set => Defaults[48] = (byte)(value - 1);
        }

        [NotifyOnDefaultsChanged(49)]
        public DecoderOutputSource GPI3Decoder
        {
            get => (DecoderOutputSource)Defaults[49];
            set => Defaults[49] = (byte)value;
        }

        /// <summary>
        /// Same mode suggestion as Field1Port on bytes 50–51, but with no check against the two
        /// field ports.
        /// </summary>
        [NotifyOnDefaultsChanged(50)]
        public EncoderPort GPI4Port
        {
            get => (EncoderPort)Defaults[50];
            set
            {
                EncoderMode PortModeSuggestion() => portfulModes.Contains(GPI4Mode)
                    ? (value == EncoderPort.None ? EncoderMode.Passthrough : GPI4Mode)
                    : (value != EncoderPort.None ? EncoderMode.Ready : GPI4Mode);

                var mode = PortModeSuggestion();
                Defaults.Set(50, (byte)value, (byte)mode);
            }
        }

        /// <summary>
        /// A mode that needs a port keeps GPI4's existing port or falls back to Serial1; other
        /// modes store None.
        /// </summary>
        [NotifyOnDefaultsChanged(51)]
        public EncoderMode GPI4Mode
        {
            get => (EncoderMode)Defaults[51];
            set
            {
                EncoderPort PortSuggestion() => portfulModes.Contains(value)
                    ? (GPI4Port == EncoderPort.None
                        ? EncoderPort.Serial1
                        : GPI4Port) // if GPI4 already has a port, use it
                    : EncoderPort.None; //if we're setting a modeless mode, disable our port.
                var port = PortSuggestion();
                Defaults.Set(50, (byte)port, (byte)value);
            }
        }

        [NotifyOnDefaultsChanged(52)]
        public BridgeMode BridgeMode
        {
            get => (BridgeMode)Defaults[52];
            set => Defaults[52] = (byte)value;
        }

        [NotifyOnDefaultsChanged(53)]
        public EncoderPort PortPriority
        {
            get => (EncoderPort)Defaults[53];
            set => Defaults[53] = (byte)value;
        }

        [NotifyOnDefaultsChanged(54)]
        public DecoderInput DecoderInput
        {
            get => (DecoderInput)Defaults[54];
            set => Defaults[54] = (byte)value;
        }

        [NotifyOnDefaultsChanged(55)]
        public DecoderInput Decoder2Input
        {
            get => (DecoderInput)Defaults[55];
            set => Defaults[55] = (byte)value;
        }

        [NotifyOnDefaultsChanged(56)]
        public DecoderOutputSource Decoder2OutputSource
        {
            get => (DecoderOutputSource)Defaults[56];
            set => Defaults[56] = (byte)value;
        }

        [NotifyOnDefaultsChanged(57)]
        public DecoderOutputCC Decoder2OutputCC
        {
            get => (DecoderOutputCC)Defaults[57];
            set => Defaults[57] = (byte)value;
        }

        [NotifyOnDefaultsChanged(58)]
        public DataRecoveryMode DataRecovery2Mode
        {
            get => (DataRecoveryMode)Defaults[58];
            set => Defaults[58] = (byte)value;
        }

        /// <summary>
        /// Same clearing rules as DataRecoveryPort, but stores into byte 59; byte 29 is neither
        /// read nor changed.
        /// </summary>
        [NotifyOnDefaultsChanged(59)]
        public DataRecoveryPort DataRecovery2Port
        {
            get => (DataRecoveryPort)Defaults[59];
            set
            {
                if (value == DataRecoveryPort.Serial1)
                {
                    if (Defaults[10] == 1 || Defaults[10] == 3 || Defaults[10] == 4 || Defaults[10] == 6)
                    {
                        Defaults.Set(10, (byte)0);
                    }
                    if (Defaults[11] == 1 || Defaults[11] == 3 || Defaults[11] == 4 || Defaults[11] == 6)
                    {
                        Defaults.Set(11, (byte)0);
                    }
                    if (Defaults[46] > 0)
                    {
                        Defaults.Set(46, (byte)0);
                    }
                }
                if (value == DataRecoveryPort.Serial2)
                {
                    if (Defaults[10] == 2 || Defaults[10] == 3 || Defaults[10] == 5 || Defaults[10] == 6)
                    {
                        Defaults.Set(10, (byte)0);
                    }
                    if (Defaults[11] == 2 || Defaults[11] == 3 || Defaults[11] == 5 || Defaults[11] == 6)
                    {
                        Defaults.Set(11, (byte)0);
                    }
                    if (Defaults[46] > 0)
                    {
                        Defaults.Set(46, (byte)0);
                    }
                }
                if (value == DataRecoveryPort.Ethernet1)
                {
                    if (Defaults[10] > 0)
                    {
                        Defaults.Set(10, (byte)0);
                    }
                }
                if (value == DataRecoveryPort.Ethernet2)
                {
                    if (Defaults[41] > 0)
                    {
                        Defaults.Set(41, (byte)0);
                    }
                    if (Defaults[11] > 0)
                    {
                        Defaults.Set(11, (byte)0);
                    }
                }
                if (value == DataRecoveryPort.BothEthrnt)
                {
                    if (Defaults[41] > 0)
                    {
                        Defaults.Set(41, (byte)0);
                    }
                    if (Defaults[11] > 0)
                    {
                        Defaults.Set(11, (byte)0);
                    }
                    if (Defaults[10] > 0)
                    {
                        Defaults.Set(10, (byte)0);
                    }
                }
                Defaults[59] = (byte)value;
            }
        }

        [NotifyOnDefaultsChanged(60)]
        public FontItalics Font2Italics
        {
            get => (FontItalics)Defaults[60];
            set => Defaults[60] = (byte)value;
        }

        [NotifyOnDefaultsChanged(61)]
        public FontUnderline Font2Underline
        {
            get => (FontUnderline)Defaults[61];
            set => Defaults[61] = (byte)value;
        }

        [NotifyOnDefaultsChanged(62)]
        public FontBold Font2Bold
        {
            get => (FontBold)Defaults[62];
            set => Defaults[62] = (byte)value;
        }

        /// <summary>
        /// This and the following second-decoder properties write through SendSetData by DataId, so
        /// the value shown changes only after the device's Notify updates the matching Defaults
        /// byte.
        /// </summary>
        [NotifyOnDefaultsChanged(63)]
        public Color Foreground2Color
        {
            get => (Color)Defaults[63];
            set => SendSetData(DataId.Foreground2Color, (byte)value);
        }

        [NotifyOnDefaultsChanged(64)]
        public Opacity Foreground2Opacity
        {
            get => (Opacity)Defaults[64];
            set => SendSetData(DataId.Foreground2Opacity, (byte)value);
        }

        [NotifyOnDefaultsChanged(65)]
        public Color Background2Color
        {
            get => (Color)Defaults[65];
            set => SendSetData(DataId.Background2Color, (byte)value);
        }

        [NotifyOnDefaultsChanged(66)]
        public Opacity Background2Opacity
        {
            get => (Opacity)Defaults[66];
            set => SendSetData(DataId.Background2Opacity, (byte)value);
        }

        [NotifyOnDefaultsChanged(67)]
        public Color Window2Color
        {
            get => (Color)Defaults[67];
            set => SendSetData(DataId.Window2Color, (byte)value);
        }

        [NotifyOnDefaultsChanged(68)]
        public Opacity Window2Opacity
        {
            get => (Opacity)Defaults[68];
            set => SendSetData(DataId.Window2Opacity, (byte)value);
        }

        [NotifyOnDefaultsChanged(69)]
        public DecodeVid Decode2Vid
        {
            get => (DecodeVid)Defaults[69];
            set => SendSetData(DataId.Decode2Vid, (byte)value);
        }

        [NotifyOnDefaultsChanged(70)]
        public DecoderOutputSource GPI5Decoder
        {
            get => (DecoderOutputSource)Defaults[70];
            set => SendSetData(DataId.GPI5Decoder, (byte)value);
        }

        #endregion

        #region Networking

        /// <summary>
        /// Same scheme as the other two attributes, indexing the Networking block.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
        private sealed class NotifyOnNetworkingChangedAttribute : Attribute
        {
            public NotifyOnNetworkingChangedAttribute(params int[] indices)
            {
                Indices = indices;
            }

            public int[] Indices { get; }
        }
        /// <summary>
        /// For example, entry 19 maps to both DHCPen and Stat, and entries 15 and 16 both map to
        /// NetP1.
        /// </summary>
        private static readonly string[][] networkingProperties = Enumerable
            .Range(0, Networking.LENGTH)
            .Select(i => typeof(Device)
                .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Select(p => new { p, attr = p.GetCustomAttribute<NotifyOnNetworkingChangedAttribute>() })
                .Where(a => a.attr?.Indices.Contains(i) == true)
                .Select(a => a.p.Name)
                .ToArray())
            .ToArray();
        /// <summary>
        /// NetworkingChanged is raised before the per-property events; AcquireNetworkAsync,
        /// ApplyNetworkAsync and ApplyResetAsync complete on it.
        /// </summary>
        private void OnNetworkingReceived(IEnumerable<int> indices)
        {
            NetworkingChanged?.Invoke(this, null);
            NotifyPropertiesChanged(indices, networkingProperties);
        }

        /// <summary>
        /// Same send-then-reread sequence as OnDefaultsSet, against the Networking block and its
        /// length.
        /// </summary>
        private async void OnNetworkingSet(IEnumerable<Range> ranges, byte[] data)
        {
            try
            {
                foreach (var range in ranges)
                {
                    var (offset, length) = range.GetOffsetAndLength(Networking.Length);
                    var chunk = new ArraySegment<byte>(data, offset, length);
                    await RunningDevicePort.SendSetNetworkingAsync(offset, chunk, managementPortCTS.Token);
                }
                await RunningDevicePort.SendGetNetworkingAsync(managementPortCTS.Token);

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to set Network on device; discarding remaining changes");
            }
        }

        /// <summary>
        /// Bytes 0–5 hold the six MAC octets in order.
        /// </summary>
        [NotifyOnNetworkingChanged(0)]
        public byte MAC1
        {
            get => Networking[0];
            set => Networking[0] = value;
        }

        [NotifyOnNetworkingChanged(1)]
        public byte MAC2
        {
            get => Networking[1];
            set => Networking[1] = value;
        }

        [NotifyOnNetworkingChanged(2)]
        public byte MAC3
        {
            get => Networking[2];
            set => Networking[2] = value;
        }

        [NotifyOnNetworkingChanged(3)]
        public byte MAC4
        {
            get => Networking[3];
            set => Networking[3] = value;
        }

        [NotifyOnNetworkingChanged(4)]
        public byte MAC5
        {
            get => Networking[4];
            set => Networking[4] = value;
        }

        [NotifyOnNetworkingChanged(5)]
        public byte MAC6
        {
            get => Networking[5];
            set => Networking[5] = value;
        }

        [NotifyOnNetworkingChanged(6)]
        public int UnitIP1
        {
            get => Networking[6];
            set => Networking[6] = (byte)value;
        }

        [NotifyOnNetworkingChanged(7)]
        public int UnitIP2
        {
            get => Networking[7];
            set => Networking[7] = (byte)value;
        }

        [NotifyOnNetworkingChanged(8)]
        public int UnitIP3
        {
            get => Networking[8];
            set => Networking[8] = (byte)value;
        }

        [NotifyOnNetworkingChanged(9)]
        public int UnitIP4
        {
            get => Networking[9];
            set => Networking[9] = (byte)value;
        }

        [NotifyOnNetworkingChanged(10)]
        public int CIDR
        {
            get => Networking[10];
            set => Networking[10] = (byte)value;
        }

        [NotifyOnNetworkingChanged(11)]
        public int UnitGate1
        {
            get => Networking[11];
            set => Networking[11] = (byte)value;
        }

        [NotifyOnNetworkingChanged(12)]
        public int UnitGate2
        {
            get => Networking[12];
            set => Networking[12] = (byte)value;
        }

        [NotifyOnNetworkingChanged(13)]
        public int UnitGate3
        {
            get => Networking[13];
            set => Networking[13] = (byte)value;
        }

        [NotifyOnNetworkingChanged(14)]
        public int UnitGate4
        {
            get => Networking[14];
            set => Networking[14] = (byte)value;
        }

        /// <summary>
        /// Little-endian over bytes 15–16. The two ports must differ, so a value equal to NetP2
        /// first moves NetP2 up by one, or to 0 if it is 65535. Example: NetP2 6000 and NetP1 set
        /// to 6000 store NetP2 6001 and NetP1 6000. Values above 65535 lose their upper bits.
        /// </summary>
        [NotifyOnNetworkingChanged(15, 16)]
        public int NetP1
        {
            get => Networking[15] | (Networking[16] << 8);
            set
            {
                if (value == NetP2)
                {
                    if (NetP2 == 0xFFFF)
                    {
                        Networking.Set(17, 0, 0); // can't increment without wrapping
                    }
                    else
                    {
                        // setting NetP2 to NetP2 + 1 will eventually set NetP1 to NetP1 + 2, since NetP1 was already set
                        Networking.Set(17, (byte)((NetP2 + 1) & 0xFF), (byte)((NetP2 + 1) >> 8));
                    }
                }
                Networking.Set(15, (byte)(value & 0xFF), (byte)(value >> 8));
            }
        }

        /// <summary>
        /// Mirror of NetP1 over bytes 17–18, moving NetP1 when the new value collides with it.
        /// </summary>
        [NotifyOnNetworkingChanged(17, 18)]
        public int NetP2
        {
            get => Networking[17] | (Networking[18] << 8);
            set
            {
                if (value == NetP1)
                {
                    if (NetP1 == 0xFFFF)
                    {
                        Networking.Set(15, 0, 0); // can't increment without wrapping
                    }
                    else
                    {
                        // setting NetP1 to NetP1 + 1 will eventually set NetP2 to NetP2 + 2, since NetP2 was already set
                        Networking.Set(15, (byte)((NetP1 + 1) & 0xFF), (byte)((NetP1 + 1) >> 8));
                    }
                }
                Networking.Set(17, (byte)(value & 0xFF), (byte)(value >> 8));
            }
        }

        /// <summary>
        /// DHCPen and Stat are inverse views of byte 19; both are notified when it changes.
        /// </summary>
        [NotifyOnNetworkingChanged(19)]
        public bool DHCPen
        {
            get => Networking[19] > 0;
            set => Networking[19] = value ? (byte)1 : (byte)0;
        }
        [NotifyOnNetworkingChanged(19)]
        public bool Stat
        {
            get => Networking[19] == 0;
            set => Networking[19] = value ? (byte)0 : (byte)1;
        }

        /// <summary>
        /// Subscribes before sending so a fast reply cannot be missed. The wait ends on the first
        /// NetworkingChanged after subscribing, whatever caused it, or with cancellation; it throws
        /// InvalidModeException when the app port is not attached.
        /// </summary>
        public async Task AcquireNetworkAsync(CancellationToken cancellationToken)
        {
            var signal = new TaskCompletionSource();
            using var registration = cancellationToken.Register(() => signal.TrySetCanceled(cancellationToken));
            void OnNetworkingChanged(object sender, EventArgs e) => signal.TrySetResult();
            NetworkingChanged += OnNetworkingChanged;
            try
            {
                await RunningDevicePort.SendAcquireNetworkAsync(cancellationToken);
                await signal.Task;
            }
            finally
            {
                NetworkingChanged -= OnNetworkingChanged;
            }
        }

        /// <summary>
        /// Same subscribe-send-wait pattern as AcquireNetworkAsync, for the apply request.
        /// </summary>
        public async Task ApplyNetworkAsync(CancellationToken cancellationToken)
        {
            var signal = new TaskCompletionSource();
            using var registration = cancellationToken.Register(() => signal.TrySetCanceled(cancellationToken));
            void OnNetworkingChanged(object sender, EventArgs e) => signal.TrySetResult();
            NetworkingChanged += OnNetworkingChanged;
            try
            {
                await RunningDevicePort.SendApplyNetworkAsync(cancellationToken);
                await signal.Task;
            }
            finally
            {
                NetworkingChanged -= OnNetworkingChanged;
            }
        }

        /// <summary>
        /// Same pattern, for the network reset request.
        /// </summary>
        public async Task ApplyResetAsync(CancellationToken cancellationToken)
        {
            var signal = new TaskCompletionSource();
            using var registration = cancellationToken.Register(() => signal.TrySetCanceled(cancellationToken));
            void OnNetworkingChanged(object sender, EventArgs e) => signal.TrySetResult();
            NetworkingChanged += OnNetworkingChanged;
            try
            {
                await RunningDevicePort.SendResetNetworkAsync(cancellationToken);
                await signal.Task;
            }
            finally
            {
                NetworkingChanged -= OnNetworkingChanged;
            }
        }

        #endregion


        /// <summary>
        /// Subscribes to DefaultsChanged before sending, then completes on the next Defaults Notify
        /// or fails when the token fires.
        /// </summary>
        public async Task LoadFactoryDefaultsAsync(CancellationToken cancellationToken)
        {
            var signal = new TaskCompletionSource();
            using var cancellationTokenRegistration = cancellationToken.Register(() => signal.TrySetCanceled(cancellationToken));
            void OnDefaultsChanged(object sender, EventArgs e) => signal.TrySetResult();
            DefaultsChanged += OnDefaultsChanged;
            try
            {
                await RunningDevicePort.SendLoadFactoryDefaultsAsync(cancellationToken);
                await signal.Task;
            }
            finally
            {
                DefaultsChanged -= OnDefaultsChanged;
            }
        }

        /// <summary>
        /// Same pattern as LoadFactoryDefaultsAsync, for loading the user defaults.
        /// </summary>
        public async Task LoadUserDefaultsAsync(CancellationToken cancellationToken)
        {
            var signal = new TaskCompletionSource();
            using var cancellationTokenRegistration = cancellationToken.Register(() => signal.TrySetCanceled(cancellationToken));
            void OnDefaultsChanged(object sender, EventArgs e) => signal.TrySetResult();
            DefaultsChanged += OnDefaultsChanged;
            try
            {
                await RunningDevicePort.SendLoadUserDefaultsAsync(cancellationToken);
                await signal.Task;
            }
            finally
            {
                DefaultsChanged -= OnDefaultsChanged;
            }
        }

        /// <summary>
        /// Same pattern, for saving the user defaults; completion depends on the device sending a
        /// Defaults Notify afterwards.
        /// </summary>
        public async Task SaveUserDefaultsAsync(CancellationToken cancellationToken)
        {
            var signal = new TaskCompletionSource();
            using var cancellationTokenRegistration = cancellationToken.Register(() => signal.TrySetCanceled(cancellationToken));
            void OnDefaultsChanged(object sender, EventArgs e) => signal.TrySetResult();
            DefaultsChanged += OnDefaultsChanged;
            try
            {
                await RunningDevicePort.SendSaveUserDefaultsAsync(cancellationToken);
                await signal.Task;
            }
            finally
            {
                DefaultsChanged -= OnDefaultsChanged;
            }
        }

        /// <summary>
        /// Completes when the request is sent; no device confirmation is awaited.
        /// </summary>
        public Task SetCaptionTestEnabledAsync(bool enabled, CancellationToken cancellationToken)
        {
            return RunningDevicePort.SendSetCaptionTestEnabledAsync(enabled, cancellationToken);
        }

        /// <summary>
        /// Resets the port, then keeps requesting both blocks about every 100 ms plus send time
        /// until the receiver has seen at least one Defaults and one Networking Notify. Cancelling
        /// the token ends the loop with a cancelled task, which the caller's OnlyOnFaulted
        /// continuation does not log.
        /// </summary>
        private async Task ResetRunningDevicePort(CancellationToken cancellationToken)
        {
            Log.Debug("Resetting management port");
            await RunningDevicePort.ResetAsync(cancellationToken);
            while (!resetDefaultsReceived || !resetNetworkReceived)
            {
                // Send some reset-related messages to get more data
                Log.Debug("Sending initial get defaults");
                await RunningDevicePort.SendGetDefaultsAsync(cancellationToken);
                await RunningDevicePort.SendGetNetworkingAsync(cancellationToken);
                await Task.Delay(100, cancellationToken);
            }
        }

        /// <summary>
        /// Frame layout: byte 0 is the packet type; a Notify carries a little-endian DataId in
        /// bytes 1–2 and its payload after that. Ack and unknown types are logged and dropped; only
        /// Notify continues.
        /// </summary>
        private void RunningDevicePortReceiver(ReadOnlySpan<byte> frame)
        {
            // big switch statement of everything the device might send us.
            switch ((PacketType)frame[0])
            {
                case PacketType.Ack:
                    Log.Debug("Received {PacketType} packet; ignoring", (PacketType)frame[0]);
                    return;
                default:
                    // unknown packet?
                    Log.Warning("Received {PacketType} packet; ignoring", (PacketType)frame[0]);
                    return;
                case PacketType.Notify:
                    break;
            }

            if (frame.Length < 3)
            {
                Log.Warning("Notify packet too short; ignoring");
                return;
            }

            var dataId = (DataId)(frame[1] | (frame[2] << 8));
            var data = frame[3..];
            switch (dataId)
            {
                case DataId.Annunciators:
                    // A shorter payload is rejected whole; the block is always received starting
                    // at index 0.
                    if (data.Length < Annunciators.Length)
                    {
                        Log.Warning("Notify Annunciators packet too short; ignoring");
                        return;
                    }
                    Log.Debug("Notify Annunciators");
                    Annunciators.Receive(0, data);
                    break;
                case DataId.Networking:
                    resetNetworkReceived = true;
                    {
                        // This case matches only the exact Networking id, so start is always 0 and
                        // a Networking Notify always writes from the first byte.
                        var start = (int)dataId - (int)DataId.Networking;
                        Log.Debug("Notify Networking[{Start}..{End}]", start, start + data.Length);
                        Networking.Receive(start, data);
                        // Either the first Networking or the first Defaults Notify while
                        // connecting completes the app handshake and releases WaitForMode(App)
                        // waiters.
                        if (Mode == DeviceMode.ConnectingToApp)
                        {
                            // INITIAL connection handshake completed
                            Log.Information("Received initial Notify Network");
                            Mode = DeviceMode.App;
                        }
                    }
                    break;
                case DataId.Version:
                    Log.Debug("Notify Version");
                    ReceiveVersion(Encoding.UTF8.GetString(data));
                    break;
                default:
                    // Each id from DataId.Defaults up to Defaults.LENGTH − 1 ids above it names a
                    // start index: the id 10 above DataId.Defaults with a 2-byte payload updates
                    // Defaults bytes 10 and 11.
                    if (dataId >= DataId.Defaults && dataId - DataId.Defaults < Defaults.LENGTH)
                    {
                        resetDefaultsReceived = true;
                        var start = (int)dataId - (int)DataId.Defaults;
                        Log.Debug("Notify Defaults[{Start}..{End}]", start, start + data.Length);
                        Defaults.Receive(start, data);
                        if (Mode == DeviceMode.ConnectingToApp)
                        {
                            // INITIAL connection handshake completed
                            Log.Information("Received initial Notify Defaults");
                            Mode = DeviceMode.App;
                        }
                        break;
                    }
                    Log.Warning("Received Notify for unknown ID {DataId}; ignoring", dataId);
                    break;
            }
        }

        /// <summary>
        /// Encoder modes that need a port; setting one of these makes the port suggestions assign a
        /// port, and any other mode clears it.
        /// </summary>
        private readonly static EncoderMode[] portfulModes = new EncoderMode[] { EncoderMode.Ready, EncoderMode.Insert, EncoderMode.Newswire2, EncoderMode.Newswire3 };

        /// <summary>
        /// Distinct means a property mapped to several changed indices, such as CurrentField1Mode
        /// on 5, 6 and 7, is raised once; an index beyond the map throws IndexOutOfRangeException.
        /// </summary>
        private void NotifyPropertiesChanged(IEnumerable<int> indices, string[][] propertiesMap)
        {
            foreach (var property in indices.SelectMany(i => propertiesMap[i]).Distinct())
            {
                OnPropertyChanged(property);
            }
        }
    }


}
