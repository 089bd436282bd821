/*
 * Code-behind for the shared layout: it tracks which device the layout shows through its serial
 * number in `id`, and re-renders when that device's Id or Mode changes, when device names change,
 * or when Title or MustBeInApp is set to a new value. Device is looked up again on each access, so
 * changing `id` means moving the PropertyChanged subscription from the old device to the new one,
 * as the Id setter and TryUseDefaultDevice do. OnInitialized subscribes to name changes and
 * Dispose removes both handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using MudBlazor;
using LANRAVEL.Core;
using System;

using System.ComponentModel;
using System.Globalization;
using static MudBlazor.CategoryTypes;

namespace LANRAVEL.App.Shared
{
    public partial class MainLayout : LayoutComponentBase, IDisposable
    {
        private const string AudioIcon = "<g transform=\"translate(0.000000,24.000000) scale(0.016667,-0.016667)\" stroke=\"none\"><path d=\"M840 1186 l0 -63 63 -31 c159 -79 255 -262 227 -434 -21 -134 -111 -256 -227 -311 l-63 -29 0 -63 0 -63 46 14 c76 23 146 66 215 134 151 149 199 373 122 570 -60 156 -175 267 -330 321 l-53 18 0 -63z\"/><path d=\"M565 1050 l-150 -150 -117 0 -118 0 0 -180 0 -180 117 0 118 0 152 -152 153 -153 0 483 c0 265 -1 482 -3 482 -1 0 -70 -67 -152 -150z\"/><path d=\"M840 721 c0 -161 3 -241 10 -241 25 0 107 97 123 145 19 56 21 135 4 182 -18 49 -70 116 -105 136 l-32 18 0 -240z\"/></g>";

        private bool mustBeInApp = false;

        /// <summary>
        /// Zero means no device has been chosen; neither the Id setter nor TryUseDefaultDevice ever
        /// stores zero.
        /// </summary>
        private long id = 0;
        private string title = "";

        [Inject()]
        private IWebHostEnvironment HostEnvironment { get; set; } = default!;

        private bool DrawerOpen { get; set; } = true;

        private MudTheme theme = new()
        {
            PaletteLight = new()
            {
                DrawerBackground = "#3a0647",
                DrawerText = "#ffffff",
                OverlayLight = "rgba(255,255,255,0.9)"
            }
        };

        /// <summary>
        /// Resolved from the current `id` on every access, so right after `id` changes this already
        /// returns the new device.
        /// </summary>
        private Device Device => Program.DeviceManager.GetDeviceBySerialNumber(id);
        /// <summary>
        /// True for every mode other than App, including Disconnected, Bootloader and the updating
        /// modes.
        /// </summary>
        private bool NotInApp => Device.Mode != DeviceMode.App;

        public bool MustBeInApp
        {
            get => mustBeInApp;
            set
            {
                // Re-rendering only on a real change avoids extra renders when the same value is
                // assigned again.
                if (mustBeInApp != value)
                {
                    mustBeInApp = value;
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// A string that describes what is happening behind the scenes when the device is still
        /// loading and the page is unusable.
        /// </summary>
        private string SearchText => Device.Mode switch
        {
            DeviceMode.Disconnected => "Searching for device",
            DeviceMode.ConnectingToBootloader => "Device is entering the bootloader",
            DeviceMode.Bootloader => "Device is in the bootloader",
            DeviceMode.UpdatingApp or DeviceMode.UpdatingFpga or DeviceMode.FinalizingUpdate => "Device is applying a firmware update",
            DeviceMode.ConnectingToApp => "Device is starting up",
            _ => $"? {Device.Mode}",
        };

        public string Id
        {
            // Formats as twelve zero-padded uppercase hex digits, so 255 becomes "0000000000FF".
            get => $"{id:X12}";
            set
            {
                // Parsed as invariant hex, so "0000000000ff" and "FF" both give 255; text that
                // fails to parse, zero, or the current id leaves the selection unchanged.
                var valid = long.TryParse(value,
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture,
                    out long newId);

                if (valid && newId != 0 && newId != id)
                {
                    // Unsubscribing has to happen before `id` changes, because Device resolves
                    // through `id`; otherwise the old device would go on notifying this layout.
                    Device.PropertyChanged -= Device_PropertyChanged;
                    id = newId;
                    Device.PropertyChanged += Device_PropertyChanged;
                    StateHasChanged();
                }
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title != value)
                {
                    title = value;
                    StateHasChanged();
                }
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            Program.DeviceNames.NamesChanged += DeviceNames_NamesChanged;
        }

        public void TryUseDefaultDevice()
        {
            // Acts only while no device is selected; the lookup with serial zero supplies a
            // candidate, which is taken only if its Id is non-zero.
            if (id == 0)
            {
                // Keep only ids that are actual devices
                var id = Program.DeviceManager.GetDeviceBySerialNumber(0).Id;
                if (id != 0)
                {
                    Device.PropertyChanged -= Device_PropertyChanged;
                    this.id = id;
                    Device.PropertyChanged += Device_PropertyChanged;
                    StateHasChanged();
                }
            }
        }

        public void Dispose()
        {
            // Unsubscribes from whichever device `id` currently points to, which is the only one
            // the code above leaves subscribed.
            Device.PropertyChanged -= Device_PropertyChanged;
            Program.DeviceNames.NamesChanged -= DeviceNames_NamesChanged;
        }

        private void Device_PropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            // Other property changes are ignored, because only Id and Mode affect what this layout
            // shows.
            if (args.PropertyName is nameof(Device.Id) or nameof(Device.Mode))
                InvokeAsync(StateHasChanged);
        }

        private void DeviceNames_NamesChanged(object? sender, EventArgs args)
        {
            // InvokeAsync moves the re-render onto the component's dispatcher, since these events
            // can be raised outside the render context.
            InvokeAsync(StateHasChanged);
        }
    }
}
