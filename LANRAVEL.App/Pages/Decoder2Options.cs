/*
 * Renders the second decoder's settings page as a MudBlazor grid of eight titled sections, each
 * holding drop-down selects bound two-way to properties of one Device object. The route's Id is
 * resolved to that Device by serial number, first when parameters are set and again when the
 * default device changes while Id is blank. While a Device is held, its PropertyChanged event
 * triggers a re-render through the renderer's dispatcher. Dispose removes both event
 * subscriptions, one from the static device manager and one from the held Device, so neither keeps
 * calling into a removed page.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using LANRAVEL.App.Shared;
using LANRAVEL.Core;

namespace LANRAVEL.App.Pages
{
    /// <summary>
    /// Matches URLs whose first segment is the device identifier, which Blazor copies into the Id
    /// parameter before OnParametersSet runs.
    /// </summary>
    [Route("/{Id}/decoder2")]
    public class Decoder2Options : ComponentBase, IDisposable
    {
        /// <summary>
        /// Builds one MudGrid with eight full-width MudItem rows: input, output, data recovery,
        /// font, foreground, background, window and decoded video. The integer before each
        /// attribute or child is a sequence number that the diff algorithm uses to match frames
        /// between renders, so each must stay a unique, unchanging literal for its spot in the
        /// tree.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudGrid>(0);
            __builder.AddAttribute(1, "Class", "decoder");
            // Every row is nested inside this single ChildContent fragment, so the grid's children
            // are rebuilt together whenever the component renders.
            __builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) => {
    __builder2.OpenComponent<MudItem>(3);
    __builder2.AddAttribute(4, "Class", "d-inline-flex flex-wrap");
    // xs=12 gives each row all twelve grid columns, so the sections stack vertically rather than
    // sitting side by side.
    __builder2.AddAttribute(5, "xs", 12);
    __builder2.AddAttribute(6, "ChildContent", (RenderFragment)((__builder3) => {
        // Each section opens with a fixed title div followed by a d-inline-flex wrapper that lays
        // its selects out in one row.
        __builder3.AddMarkupContent(7, "<div class=\"prop-title-d\">1. Decoder Input</div>\r\n        ");
        __builder3.OpenElement(8, "div");
        __builder3.AddAttribute(9, "class", "d-inline-flex");
        // In each select call the arguments alternate between a sequence number and a value; the
        // current Device property goes in as the value, and the inferred callback writes the
        // user's pick back into that same property.
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_0(__builder3, 10, 11, Variant.Outlined, 12, "Video", 13, "mr-4", 14, "width:10em", 15, Device.Decoder2Input, 16, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Decoder2Input = __value, Device.Decoder2Input)), 17, (RenderFragment)((__builder4) => {
            // Only two input choices are offered, listed by hand with readable labels, unlike the
            // later selects that list a whole enum.
            __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_1(__builder4, 18, 19, LANRAVEL.Core.DecoderInput.Encoder, 20, (RenderFragment)((__builder5) => {
                __builder5.AddContent(21, "Encoder");
            }));
            __builder4.AddMarkupContent(22, "\r\n                ");
            // Picking this item passes DecoderInput.OutputDecoder1 to the callback above, which
            // stores it in Device.Decoder2Input; a re-render follows if the Device then raises
            // PropertyChanged.
            __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_2(__builder4, 23, 24, LANRAVEL.Core.DecoderInput.OutputDecoder1, 25, (RenderFragment)((__builder5) => {
                __builder5.AddContent(26, "Decoded 1");
            }));
        }));
        __builder3.CloseElement();
    }));
    __builder2.CloseComponent();
    // These whitespace strings render as text between the rows and carry no data.
    __builder2.AddMarkupContent(27, "\r\n\r\n    ");
    __builder2.OpenComponent<MudItem>(28);
    __builder2.AddAttribute(29, "Class", "d-inline-flex flex-wrap");
    __builder2.AddAttribute(30, "xs", 12);
    __builder2.AddAttribute(31, "ChildContent", (RenderFragment)((__builder3) => {
        __builder3.AddMarkupContent(32, "<div class=\"prop-title-d\">2. Decoder Output</div>\r\n        ");
        __builder3.OpenElement(33, "div");
        __builder3.AddAttribute(34, "class", "d-inline-flex");
        // From here on, each select fills its menu by looping over an enum rather than naming
        // items one by one.
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_3(__builder3, 35, 36, Variant.Outlined, 37, "Channel/Service", 38, "mr-4", 39, "width:10em", 40, Device.Decoder2OutputSource, 41, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Decoder2OutputSource = __value, Device.Decoder2OutputSource)), 42, (RenderFragment)((__builder4) => {
            // Enum.GetValues lists every declared member of the enum, sorted by underlying value,
            // so adding a member to the enum adds a menu entry with no change here.
            foreach (var item in Enum.GetValues<LANRAVEL.Core.DecoderOutputSource>())
            {
                // The loop reuses sequence numbers 43 and 44 on every pass, which Blazor accepts
                // for repeated items inside a loop.
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_4(__builder4, 43, 44, item);
            }
        }));
        __builder3.AddMarkupContent(45, "\r\n            ");
        // This select has no mr-4 spacing class, since it is the last control in its row.
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_5(__builder3, 46, 47, Variant.Outlined, 48, "Embedded Captions", 49, "width:13em", 50, Device.Decoder2OutputCC, 51, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Decoder2OutputCC = __value, Device.Decoder2OutputCC)), 52, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.DecoderOutputCC>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_6(__builder4, 53, 54, item);
            }
        }));
        __builder3.CloseElement();
    }));
    __builder2.CloseComponent();
    __builder2.AddMarkupContent(55, "\r\n\r\n    ");
    __builder2.OpenComponent<MudItem>(56);
    __builder2.AddAttribute(57, "Class", "d-inline-flex flex-wrap");
    __builder2.AddAttribute(58, "xs", 12);
    __builder2.AddAttribute(59, "ChildContent", (RenderFragment)((__builder3) => {
        __builder3.AddMarkupContent(60, "<div class=\"prop-title-d\">3. Data Recovery</div>\r\n        ");
        __builder3.OpenElement(61, "div");
        __builder3.AddAttribute(62, "class", "d-inline-flex");
        // The data recovery mode and port are bound to separate Device properties, so they can be
        // changed independently of each other.
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_7(__builder3, 63, 64, Variant.Outlined, 65, "Mode", 66, "mr-4", 67, "width:10em", 68, Device.DataRecovery2Mode, 69, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.DataRecovery2Mode = __value, Device.DataRecovery2Mode)), 70, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.DataRecoveryMode>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_8(__builder4, 71, 72, item);
            }
        }));
        __builder3.AddMarkupContent(73, "\r\n            ");
        // The port list is drawn from the DataRecoveryPort enum, and the chosen value is written
        // to Device.DataRecovery2Port.
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_9(__builder3, 74, 75, Variant.Outlined, 76, "Port", 77, "width:13em", 78, Device.DataRecovery2Port, 79, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.DataRecovery2Port = __value, Device.DataRecovery2Port)), 80, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.DataRecoveryPort>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_10(__builder4, 81, 82, item);
            }
        }));
        __builder3.CloseElement();
    }));
    __builder2.CloseComponent();
    __builder2.AddMarkupContent(83, "\r\n\r\n    ");
    __builder2.OpenComponent<MudItem>(84);
    __builder2.AddAttribute(85, "Class", "d-inline-flex flex-wrap");
    __builder2.AddAttribute(86, "xs", 12);
    __builder2.AddAttribute(87, "ChildContent", (RenderFragment)((__builder3) => {
        __builder3.AddMarkupContent(88, "<div class=\"prop-title-d\">4. Font</div>\r\n        ");
        __builder3.OpenElement(89, "div");
        __builder3.AddAttribute(90, "class", "d-inline-flex");
        // Italics, underline and bold each take a full enum rather than a true or false switch, so
        // any value the enum declares can be chosen.
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_11(__builder3, 91, 92, Variant.Outlined, 93, "Italics", 94, "mr-4", 95, "width:10em", 96, Device.Font2Italics, 97, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Font2Italics = __value, Device.Font2Italics)), 98, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.FontItalics>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_12(__builder4, 99, 100, item);
            }
        }));
        __builder3.AddMarkupContent(101, "\r\n            ");
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_13(__builder3, 102, 103, Variant.Outlined, 104, "Underline", 105, "mr-4", 106, "width:13em", 107, Device.Font2Underline, 108, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Font2Underline = __value, Device.Font2Underline)), 109, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.FontUnderline>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_14(__builder4, 110, 111, item);
            }
        }));
        __builder3.AddMarkupContent(112, "\r\n            ");
        // Bold is the row's last select, which is why it gets a narrower width and no right
        // margin.
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_15(__builder3, 113, 114, Variant.Outlined, 115, "Bold", 116, "width:6em", 117, Device.Font2Bold, 118, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Font2Bold = __value, Device.Font2Bold)), 119, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.FontBold>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_16(__builder4, 120, 121, item);
            }
        }));
        __builder3.CloseElement();
    }));
    __builder2.CloseComponent();
    __builder2.AddMarkupContent(122, "\r\n\r\n    ");
    __builder2.OpenComponent<MudItem>(123);
    __builder2.AddAttribute(124, "Class", "d-inline-flex flex-wrap");
    __builder2.AddAttribute(125, "xs", 12);
    __builder2.AddAttribute(126, "ChildContent", (RenderFragment)((__builder3) => {
        __builder3.AddMarkupContent(127, "<div class=\"prop-title-d\">5. Foreground</div>\r\n        ");
        __builder3.OpenElement(128, "div");
        __builder3.AddAttribute(129, "class", "d-inline-flex");
        // Foreground, background and window all list the shared Color and Opacity enums but write
        // to distinct Device properties, so the three sections never overwrite one another.
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_17(__builder3, 130, 131, Variant.Outlined, 132, "Color", 133, "mr-4", 134, "width:10em", 135, Device.Foreground2Color, 136, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Foreground2Color = __value, Device.Foreground2Color)), 137, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.Color>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_18(__builder4, 138, 139, item);
            }
        }));
        __builder3.AddMarkupContent(140, "\r\n            ");
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_19(__builder3, 141, 142, Variant.Outlined, 143, "Opacity", 144, "width:13em", 145, Device.Foreground2Opacity, 146, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Foreground2Opacity = __value, Device.Foreground2Opacity)), 147, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.Opacity>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_20(__builder4, 148, 149, item);
            }
        }));
        __builder3.CloseElement();
    }));
    __builder2.CloseComponent();
    __builder2.AddMarkupContent(150, "\r\n\r\n    ");
    __builder2.OpenComponent<MudItem>(151);
    __builder2.AddAttribute(152, "Class", "d-inline-flex flex-wrap");
    __builder2.AddAttribute(153, "xs", 12);
    __builder2.AddAttribute(154, "ChildContent", (RenderFragment)((__builder3) => {
        __builder3.AddMarkupContent(155, "<div class=\"prop-title-d\">6. Background</div>\r\n        ");
        __builder3.OpenElement(156, "div");
        __builder3.AddAttribute(157, "class", "d-inline-flex");
        // Same Color list as the foreground section, stored in Background2Color instead.
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_21(__builder3, 158, 159, Variant.Outlined, 160, "Color", 161, "mr-4", 162, "width:10em", 163, Device.Background2Color, 164, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Background2Color = __value, Device.Background2Color)), 165, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.Color>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_22(__builder4, 166, 167, item);
            }
        }));
        __builder3.AddMarkupContent(168, "\r\n            ");
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_23(__builder3, 169, 170, Variant.Outlined, 171, "Opacity", 172, "width:13em", 173, Device.Background2Opacity, 174, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Background2Opacity = __value, Device.Background2Opacity)), 175, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.Opacity>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_24(__builder4, 176, 177, item);
            }
        }));
        __builder3.CloseElement();
    }));
    __builder2.CloseComponent();
    __builder2.AddMarkupContent(178, "\r\n\r\n    ");
    __builder2.OpenComponent<MudItem>(179);
    __builder2.AddAttribute(180, "Class", "d-inline-flex flex-wrap");
    __builder2.AddAttribute(181, "xs", 12);
    __builder2.AddAttribute(182, "ChildContent", (RenderFragment)((__builder3) => {
        __builder3.AddMarkupContent(183, "<div class=\"prop-title-d\">7. Window</div>\r\n        ");
        __builder3.OpenElement(184, "div");
        __builder3.AddAttribute(185, "class", "d-inline-flex");
        // Window color and opacity follow the same pattern as foreground and background, stored in
        // the Window2 properties.
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_25(__builder3, 186, 187, Variant.Outlined, 188, "Color", 189, "mr-4", 190, "width:10em", 191, Device.Window2Color, 192, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Window2Color = __value, Device.Window2Color)), 193, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.Color>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_26(__builder4, 194, 195, item);
            }
        }));
        __builder3.AddMarkupContent(196, "\r\n            ");
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_27(__builder3, 197, 198, Variant.Outlined, 199, "Opacity", 200, "width:13em", 201, Device.Window2Opacity, 202, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Window2Opacity = __value, Device.Window2Opacity)), 203, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.Opacity>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_28(__builder4, 204, 205, item);
            }
        }));
        __builder3.CloseElement();
    }));
    __builder2.CloseComponent();
    __builder2.AddMarkupContent(206, "\r\n\r\n    ");
    __builder2.OpenComponent<MudItem>(207);
    __builder2.AddAttribute(208, "Class", "d-inline-flex flex-wrap");
    __builder2.AddAttribute(209, "xs", 12);
    __builder2.AddAttribute(210, "ChildContent", (RenderFragment)((__builder3) => {
        __builder3.AddMarkupContent(211, "<div class=\"prop-title-d\">8. Decoded Video</div>\r\n        ");
        __builder3.OpenElement(212, "div");
        __builder3.AddAttribute(213, "class", "d-inline-flex");
        // The single decoded-video select writes to Device.Decode2Vid.
        __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelect_29(__builder3, 214, 215, Variant.Outlined, 216, "Output", 217, "mr-4", 218, "width:10em", 219, Device.Decode2Vid, 220, Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Device.Decode2Vid = __value, Device.Decode2Vid)), 221, (RenderFragment)((__builder4) => {
            foreach (var item in Enum.GetValues<LANRAVEL.Core.DecodeVid>())
            {
                __Blazor.LANRAVEL.App.Pages.Decoder2Options.TypeInference.CreateMudSelectItem_30(__builder4, 222, 223, item);
            }
        }));
        __builder3.CloseElement();
    }));
    __builder2.CloseComponent();
}));
            // Closes the MudGrid opened at the top, which balances the tree; an unmatched Open or
            // Close would make the render tree invalid.
            __builder.CloseComponent();
        }
/// <summary>
/// The page writes its Id, title and in-app flag into this cascaded layout, so the layout must be
/// present before OnParametersSet runs.
/// </summary>
[CascadingParameter] public MainLayout Layout { get; set; }


/// <summary>
/// Filled from the route's {Id} segment and used as the serial number when looking up the device.
/// </summary>
[Parameter]
public string Id { get; set; }

/// <summary>
/// The device currently shown and bound, or null before the first lookup and after Dispose; every
/// select reads from it and writes to it.
/// </summary>
private Device Device { get; set; }


        /// <summary>
        /// Runs once per component instance, before the first OnParametersSet.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The manager is static, so this subscription lasts past the page's lifetime unless
            // Dispose removes it.
            Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
        }



        /// <summary>
        /// Runs after the first initialization and again whenever the route parameters change, for
        /// example when navigating from one device's page to another's without the component being
        /// recreated.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            // Copies the current Id into the shared layout so the layout can show this device's
            // context.
            Layout.Id = Id;
            Layout.Title = "4. Decoder 2 Options";
            Layout.MustBeInApp = true;
            // Re-resolves the device on every parameter change, since a new Id may name a
            // different device.
            DeviceHasChanged();
        }




     



        /// <summary>
        /// Device events may fire on a thread other than the renderer's, so StateHasChanged is
        /// handed to InvokeAsync rather than called directly.
        /// </summary>
        private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The Task from InvokeAsync is not awaited, so the handler returns at once and the
            // render runs later on the dispatcher.
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Raised by the device manager when its default device changes.
        /// </summary>
        private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
        {
            // Only a blank Id re-runs the lookup here; with a serial number in the route, a change
            // of default device is ignored.
            if (string.IsNullOrWhiteSpace(Id))
            {
                DeviceHasChanged();
            }
        }

        /// <summary>
        /// Swaps the held Device for the result of the lookup, moving the PropertyChanged
        /// subscription from the old device to the new one.
        /// </summary>
        private void DeviceHasChanged()
        {
            // The lookup runs on every call, but nothing changes unless it returns a different
            // object.
            Device device = Program.DeviceManager.GetDeviceBySerialNumber(Id);

            // When the lookup returns the same device as before, the event handler is not added a
            // second time. Trace: Id moves from device A to device B, so A is unsubscribed, B is
            // subscribed and a render is queued; a second call that still finds B does nothing.
            if (Device != device)
            {
                // Device is null on the first call, so there is nothing to unsubscribe yet.
                if (Device != null)
                {
                    Device.PropertyChanged -= Device_PropertyChanged;
                }

                // Assigns before subscribing, so the handler is attached to the device the page
                // now renders.
                Device = device;
                Device.PropertyChanged += Device_PropertyChanged;

                // Queues a render so the selects show the new device's values.
                InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Runs when Blazor removes the component, because the class implements IDisposable.
        /// </summary>
        public void Dispose()
        {
            // Without this step the static manager would keep a reference to the removed page and
            // keep calling its handler.
            Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;

            // Guards against a page removed before any device was assigned.
            if (Device != null)
            {
                Device.PropertyChanged -= Device_PropertyChanged;
                // Clearing the reference makes a later call to DeviceHasChanged treat the next
                // device as new and subscribe to it.
                Device = null;
            }        
        }

        [Inject]
        private NavigationManager NavigationManager { get; set; }


    }
}
