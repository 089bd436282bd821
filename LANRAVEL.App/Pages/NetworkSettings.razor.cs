using Microsoft.AspNetCore.Components;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using LANRAVEL.App.Shared;
using LANRAVEL.Core;

namespace LANRAVEL.App.Pages {

    [Route("/{Id}/network")]
    public partial class NetworkSettings : ComponentBase, IDisposable {

        /// <summary>
        /// Status of one action. Acting lasts while the device call runs. Succeeded, Failed or
        /// TimedOut is then shown for 3 s before the field returns to Idle.
        /// </summary>
        private enum State {
            Idle = 0, 
            Acting = 1,
            Succeeded = 2,
            Failed = 3,
            TimedOut = 4
        }

        private State Acquire = State.Idle;
        private State Apply = State.Idle;
        private State Reset = State.Idle;

        [CascadingParameter]
        public MainLayout Layout { get; set; } = default!;

        [Parameter]
        public string Id { get; set; } = default!;

        [Inject]
        private NavigationManager NavigationManager { get; set; } = default!;

        private Device Device { get; set; } = default!;

        /// <summary>
        /// True while any of the three actions is in Acting. Each action has its own field, so this
        /// is the only combined view of them.
        /// </summary>
        private bool Busy => Acquire == State.Acting | Apply == State.Acting | Reset == State.Acting;

        private uint LongMask => (uint)(0xFFFF_FFFF_0000_0000 >> Device.CIDR);

        protected override void OnInitialized() {

            // Defer to the superclass
            base.OnInitialized();

            // Subscribe to the device manager's default device changed event
            Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
        }

        protected override void OnParametersSet() {

            // Defer to the superclass
            base.OnParametersSet();
            
            // Set the id, title and must-be-in-app member of the layout component
            Layout.Id         = Id;
            Layout.Title      = "8. Network Settings";
            Layout.MustBeInApp = true;

            // Make the device match the new id
            DeviceHasChanged();
        }

        /// <summary>
        /// Device events can arrive outside the renderer's context, so InvokeAsync queues the
        /// re-render there. The returned task is not awaited.
        /// </summary>
        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e) => InvokeAsync(StateHasChanged);

        private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e) {

            // If this component wasn't given an Id, update it with the new default device
            if (string.IsNullOrWhiteSpace(Id))
                DeviceHasChanged();
        }

        private void DeviceHasChanged() {

            // Get the device associated with the given id
            var device = Program.DeviceManager.GetDeviceBySerialNumber(Id);

            // If the new device is different than the current one, update the device and propertychanged subscription
            if (!ReferenceEquals(Device, device)) {
                // Detach from the previous device first, so it stops re-rendering this page after
                // the swap.
                if (Device is not null)
                    Device.PropertyChanged -= Device_PropertyChanged;
                Device = device;
                Device.PropertyChanged += Device_PropertyChanged;
                InvokeAsync(StateHasChanged);
            }
        }

        public void Dispose() {

            // Unsubscribe from the device manager's default changed event
            Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;

            // If the device is not null, unsubscribe from the property changed event, and set the device to null
            if (Device is not null) {
                Device.PropertyChanged -= Device_PropertyChanged;
                Device = null!;
            }
        }

        private async Task AcquireNetwork() {

            // The state is set and rendered before the device call is awaited, so the busy state
            // is visible while the call runs.
            Acquire = State.Acting;
            await InvokeAsync(StateHasChanged);

            try {
                // Acquire gets 1 s, while apply and reset get 10 s. A timeout surfaces as
                // OperationCanceledException. That handler must come before the general Exception
                // handler for the case to be reported as TimedOut.
                using var cts = new CancellationTokenSource(1000);
                await Device.AcquireNetworkAsync(cts.Token);
                await Task.Delay(200);
                Acquire = State.Succeeded;
            } catch (OperationCanceledException) {
                Acquire = State.TimedOut;
            } catch (Exception) {
                Acquire = State.Failed;
            }

            await InvokeAsync(StateHasChanged);
            await Task.Delay(3000);
            Acquire = State.Idle;
            await InvokeAsync(StateHasChanged);
        }

        private async Task ApplyNetwork() {

            Apply = State.Acting;
            await InvokeAsync(StateHasChanged);

            try {
                using var cts = new CancellationTokenSource(10000);
                await Device.ApplyNetworkAsync(cts.Token);
                await Task.Delay(200);
                Apply = State.Succeeded;
            } catch (OperationCanceledException) {
                Apply = State.TimedOut;
            } catch (Exception) {
                Apply = State.Failed;
            }

            await InvokeAsync(StateHasChanged);
            await Task.Delay(3000);
            Apply = State.Idle;
            await InvokeAsync(StateHasChanged);
        }

        private async Task ResetNetwork() {

            Reset = State.Acting;
            await InvokeAsync(StateHasChanged);

            try {
                using var cts = new CancellationTokenSource(10000);
                await Device.ApplyResetAsync(cts.Token);
                await Task.Delay(200);
                Reset = State.Succeeded;
            } catch (OperationCanceledException) {
                Reset = State.TimedOut;
            } catch (Exception) {
                Reset = State.Failed;
            }

            await InvokeAsync(StateHasChanged);
            await Task.Delay(3000);
            Reset = State.Idle;
            await InvokeAsync(StateHasChanged);
        }
    }
}
