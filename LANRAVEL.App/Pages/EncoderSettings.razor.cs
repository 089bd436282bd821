/*
 * Blazor page logic for the encoder settings view at route /{Id}/encoder. Each time parameters are
 * set, it fills in the shared layout and resolves the Device by serial number. It keeps one
 * PropertyChanged subscription on that device to trigger rerenders, and moves the subscription
 * when the resolved device changes. Helper methods turn bytes into EncoderMode or EncoderPort
 * labels and values. Dispose releases both event hooks.
 */
using Microsoft.AspNetCore.Components;
using LANRAVEL.App.Shared;
using LANRAVEL.Core;
using System;
using System.ComponentModel;

namespace LANRAVEL.App.Pages
{
    [Route("/{Id}/encoder")]
    public partial class EncoderSettings : ComponentBase, IDisposable
    {
        [CascadingParameter]
        public MainLayout Layout { get; set; }
        [Parameter]
        public string Id { get; set; }
        private Device Device { get; set; }

        /// <summary>
        /// Any byte not matched by the listed modes is labelled "Dual Insert".
        /// </summary>
        private string ModeString(byte Mode)
        {
            return Mode switch
            {
                (byte)EncoderMode.Passthrough => "Passthrough",
                (byte)EncoderMode.Reencode => "Re-encode",
                (byte)EncoderMode.Null => "Null(Block)",
                (byte)EncoderMode.Ready => "Ready",
                (byte)EncoderMode.Insert => "Insert",
                (byte)EncoderMode.Newswire2 => "Newswire 2",
                (byte)EncoderMode.Newswire3 => "Newswire 3",
                _ => "Dual Insert"
            };
        }
        /// <summary>
        /// The byte is cast straight to EncoderMode and stored on the current Device.
        /// </summary>
        private void SetField1Md(byte Mode)
        {
            Device.Field1Mode = (EncoderMode)Mode;
        }
        private void SetField2Md(byte Mode)
        {
            Device.Field2Mode = (EncoderMode)Mode;
        }
        private string UARTString(byte UART)
        {
            // Any unmatched byte, including out-of-range values, reads "None".
            return UART switch
            {
                (byte)EncoderPort.USB1 => "USB 1",
                (byte)EncoderPort.USB2 => "USB 2",
                (byte)EncoderPort.Serial1 => "Serial 1",
                (byte)EncoderPort.Serial2 => "Serial 2",
                (byte)EncoderPort.Ethernet1 => "Ethernet 1",
                (byte)EncoderPort.Ethernet2 => "Ethernet 2",
                _ => "None"
            };
        }
        private void SetField1Prt(byte Port)
        {
            Device.Field1Port = (EncoderPort)Port;
        }
        private void SetField2Prt(byte Port)
        {
            Device.Field2Port = (EncoderPort)Port;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Subscribing here pairs with the unsubscribe in Dispose.
            Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // The layout is rewritten on every parameter change so a reused layout shows this
            // page's Id and title.
            Layout.Id = Id;
            Layout.Title = "1. Encoder Settings";
            Layout.MustBeInApp = true;
            DeviceHasChanged();
        }
        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // InvokeAsync runs the rerender on the renderer's context because the event may be
            // raised from another thread.
            _ = InvokeAsync(StateHasChanged);
        }
        private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
        {
            // Only a page without an Id follows default-device changes.
            if (string.IsNullOrWhiteSpace(Id))
            {
                DeviceHasChanged();
            }
        }
        private void DeviceHasChanged()
        {
            Device device = Program.DeviceManager.GetDeviceBySerialNumber(Id);

            // The reference check keeps a single handler when the same device is resolved again.
            if (Device != device)
            {
                // The old device is unhooked first so it stops rerendering this page.
                if (Device != null)
                {
                    Device.PropertyChanged -= Device_PropertyChanged;
                }
                Device = device;
                Device.PropertyChanged += Device_PropertyChanged;
                _ = InvokeAsync(StateHasChanged);
            }
        }

        public void Dispose()
        {
            // DeviceManager is reached through static Program, so the handler must be removed or
            // the page stays referenced.
            Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
            if (Device != null)
            {
                Device.PropertyChanged -= Device_PropertyChanged;
                Device = null;
            }
        }

        [Inject]
        private NavigationManager NavigationManager { get; set; }
    }
}
