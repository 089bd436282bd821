/*
 * Shows decoder 1 options for the device found by the route Id serial number and re-renders when
 * that device changes. Each parameter set labels the shared layout and re-resolves the device; a
 * default-device change does so only for a blank Id. Dispose detaches both event handlers.
 */
using Microsoft.AspNetCore.Components;

using LANRAVEL.App.Shared;
using LANRAVEL.Core;

namespace LANRAVEL.App.Pages
{
    partial class Decoder1Options : IDisposable
    {
        [CascadingParameter]
        public MainLayout Layout { get; set; }

        [Parameter]
        public string Id { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        Device Device { get; set; }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            Layout.Id = Id;
            Layout.Title = "3. Decoder 1 Options";
            Layout.MustBeInApp = true;

            DeviceHasChanged();
        }

        void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // InvokeAsync runs the re-render on the renderer's context, since the event may be
            // raised from another thread.
            InvokeAsync(StateHasChanged);
        }

        void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Id))
            {
                DeviceHasChanged();
            }
        }

        void DeviceHasChanged()
        {
            var device = Program.DeviceManager.GetDeviceBySerialNumber(Id);

            // Swapping only for a different instance keeps one handler per device instead of
            // stacking duplicates on every parameter set.
            if (Device != device)
            {
                if (Device != null)
                {
                    Device.PropertyChanged -= Device_PropertyChanged;
                }

                Device = device;
                Device.PropertyChanged += Device_PropertyChanged;

                InvokeAsync(StateHasChanged);
            }
        }

        public void Dispose()
        {
            // The static manager outlives the page, so leaving this handler attached would keep
            // the disposed component reachable and called.
            Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
            if (Device != null)
            {
                Device.PropertyChanged -= Device_PropertyChanged;
                Device = null;
            }
        }
    }
}
