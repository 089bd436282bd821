/*
 * Renders a settings page for one device, found by the serial number in the route, as seven rows
 * of MudSelect dropdowns that read and write properties of that Device directly. OnParametersSet
 * pushes the title and Id into the cascaded MainLayout and then resolves the device through
 * DeviceHasChanged. DeviceHasChanged moves the PropertyChanged subscription to the new device and
 * asks for a redraw. The reroute rows and the daisy-chain row hide one another through d-none
 * classes worked out on every render, showing an "Unavailable" label in place of a hidden control.
 * Dispose removes both event handlers.
 */
namespace LANRAVEL.App.Pages {
using System;
using global::Microsoft.AspNetCore.Components;
using MudBlazor;
using LANRAVEL.Core;
using LANRAVEL.App.Shared;
/// <summary>
/// Id is taken from the single route segment. When the page is shown again with a different
/// segment, the same instance gets new parameters and OnParametersSet resolves the matching device
/// again.
/// </summary>
[global::Microsoft.AspNetCore.Components.RouteAttribute("/{Id}/ports")]
public class PortSettings : ComponentBase, IDisposable
{
    /// <summary>
    /// Reads Device with no null check, so Device must already be set before the first render.
    /// Blazor runs OnParametersSet, and so DeviceHasChanged, before the first BuildRenderTree. The
    /// integer first argument of every builder call is a sequence number fixed to that call site.
    /// The renderer diffs frames by these numbers, so when editing, keep each one constant and
    /// increasing within its block.
    /// </summary>
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The outer MudGrid has the class "ports" and holds seven MudItem rows. Each row is set to
        // xs 12, so it takes the full width of MudBlazor's 12-column grid and the rows stack
        // vertically.
        __builder.OpenComponent<MudBlazor.MudGrid>(0);
        __builder.AddAttribute(1, "Class", "ports");
        __builder.AddAttribute(2, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudItem>(3);
            __builder2.AddAttribute(4, "Class", "d-inline-flex flex-wrap");
            __builder2.AddAttribute(5, "xs", 12);
            __builder2.AddAttribute(6, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                // Each row opens with a static numbered title. The numbers follow the row order on
                // the page, and the layout title "7. Port Settings" set in OnParametersSet is
                // separate from them.
                __builder3.AddMarkupContent(7, "<div class=\"prop-title-d\">1. Serial 1 Baud Rate</div>\r\n        ");
                __builder3.OpenElement(8, "div");
                __builder3.AddAttribute(9, "class", "d-inline-flex");
                // Two-way binding for Serial 1 baud: the select shows Device.Serial1Baud, and the
                // callback writes the chosen BaudRate back onto the Device. The trailing
                // Device.Serial1Baud argument to CreateInferredEventCallback serves only to infer
                // the value type. Because the callback is created with this as receiver, the page
                // redraws once the write completes.
                global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelect_0(__builder3, 10, 11, 
                                      Variant.Outlined
                , 12, "bps", 13, "mr-4", 14, "width:9em", 15, 
                                          Device.Serial1Baud
                , 16, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::LANRAVEL.Core.BaudRate>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, 
                                                                                                        __value => Device.Serial1Baud = __value, Device.Serial1Baud)), 17, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    // The options are a fixed list of four BaudRate values with hand-written
                    // labels. A BaudRate member added to the enum cannot be picked here until an
                    // item is added to this list and to the Serial 2 list below.
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_1(__builder4, 18, 19, 
                                 BaudRate._1200
                    , 20, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(21, "1200");
                    }
                    ));
                    __builder4.AddMarkupContent(22, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_2(__builder4, 23, 24, 
                                 BaudRate._2400
                    , 25, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(26, "2400");
                    }
                    ));
                    __builder4.AddMarkupContent(27, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_3(__builder4, 28, 29, 
                                 BaudRate._4800
                    , 30, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(31, "4800");
                    }
                    ));
                    __builder4.AddMarkupContent(32, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_4(__builder4, 33, 34, 
                                 BaudRate._9600
                    , 35, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(36, "9600");
                    }
                    ));
                }
                ));
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(37, "\r\n\r\n    ");
            __builder2.OpenComponent<MudBlazor.MudItem>(38);
            __builder2.AddAttribute(39, "Class", "d-inline-flex flex-wrap");
            __builder2.AddAttribute(40, "xs", 12);
            __builder2.AddAttribute(41, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(42, "<div class=\"prop-title-d\">2. Serial 2 Baud Rate</div>\r\n        ");
                __builder3.OpenElement(43, "div");
                __builder3.AddAttribute(44, "class", "d-inline-flex");
                // Same layout as row 1, bound to Serial2Baud instead. Its sequence numbers carry
                // on from row 1 rather than starting again, because all rows share one builder
                // method.
                global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelect_5(__builder3, 45, 46, 
                                      Variant.Outlined
                , 47, "bps", 48, "mr-4", 49, "width:9em", 50, 
                                          Device.Serial2Baud
                , 51, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::LANRAVEL.Core.BaudRate>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, 
                                                                                                        __value => Device.Serial2Baud = __value, Device.Serial2Baud)), 52, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_6(__builder4, 53, 54, 
                                 BaudRate._1200
                    , 55, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(56, "1200");
                    }
                    ));
                    __builder4.AddMarkupContent(57, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_7(__builder4, 58, 59, 
                                 BaudRate._2400
                    , 60, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(61, "2400");
                    }
                    ));
                    __builder4.AddMarkupContent(62, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_8(__builder4, 63, 64, 
                                 BaudRate._4800
                    , 65, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(66, "4800");
                    }
                    ));
                    __builder4.AddMarkupContent(67, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_9(__builder4, 68, 69, 
                                 BaudRate._9600
                    , 70, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(71, "9600");
                    }
                    ));
                }
                ));
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(72, "\r\n\r\n    ");
            __builder2.OpenComponent<MudBlazor.MudItem>(73);
            __builder2.AddAttribute(74, "Class", "d-inline-flex flex-wrap");
            __builder2.AddAttribute(75, "xs", 12);
            __builder2.AddAttribute(76, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(77, "<div xs=\"6\" class=\"prop-title-d\">3. Ethernet 1 Reroute</div>\r\n        ");
                __builder3.OpenElement(78, "div");
                // The "Unavailable" label is hidden when daisy-chain is Disabled and Ethernet 2 is
                // not rerouting to both ports. Example: Ser2Ser Disabled, ER2Mode Rs, ER2Port S1
                // gives d-none, so the label is hidden and the Mode select shows. Changing ER2Port
                // to Both makes the label appear.
                __builder3.AddAttribute(79, "class", 
                       Device.Ser2Ser == LANRAVEL.Core.S2S.Disabled && (Device.ER2Mode != LANRAVEL.Core.ERmode.None && Device.ER2Port != LANRAVEL.Core.ERport.Both || Device.ER2Mode == LANRAVEL.Core.ERmode.None) ? "d-none" : "prop-title-d"
                );
                __builder3.AddContent(80, "Unavailable");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(81, "\r\n        ");
                __builder3.OpenElement(82, "div");
                __builder3.AddAttribute(83, "class", "d-inline-flex");
                // The Mode select is hidden when daisy-chain is Enabled, or when Ethernet 2 is
                // rerouting with port Both. Hiding is only a CSS class: the select still renders,
                // and ER1Mode keeps its current value. Example: ER2Mode Rd with ER2Port Both gives
                // d-none.
                global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelect_10(__builder3, 84, 85, 
                                      Variant.Outlined
                , 86, "Mode", 87, 
                             Device.Ser2Ser == LANRAVEL.Core.S2S.Enabled || Device.ER2Mode != LANRAVEL.Core.ERmode.None && Device.ER2Port == LANRAVEL.Core.ERport.Both ? "d-none" : "mr-4"
                , 88, "width:9em", 89, 
                                          Device.ER1Mode
                , 90, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::LANRAVEL.Core.ERmode>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, 
                                                                                                  __value => Device.ER1Mode = __value, Device.ER1Mode)), 91, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    // The label "Disabled" is shown for ERmode.None. Any mode other than None
                    // counts as an active reroute in the visibility checks of rows 3, 5 and 6.
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_11(__builder4, 92, 93, 
                                 ERmode.None
                    , 94, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(95, "Disabled");
                    }
                    ));
                    __builder4.AddMarkupContent(96, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_12(__builder4, 97, 98, 
                                 ERmode.Rs
                    , 99, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(100, "Resend");
                    }
                    ));
                    __builder4.AddMarkupContent(101, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_13(__builder4, 102, 103, 
                                 ERmode.Rd
                    , 104, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(105, "Redirect");
                    }
                    ));
                }
                ));
                __builder3.AddMarkupContent(106, "\r\n            ");
                // The Port(s) select depends only on ER1Mode. It appears on the redraw after any
                // mode other than None is picked, and it stays visible even when the Mode select
                // beside it is hidden by the daisy-chain or Both rules.
                global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelect_14(__builder3, 107, 108, 
                                          Variant.Outlined
                , 109, "Port(s)", 110, Device.ER1Mode == ERmode.None ? "d-none" : "mr-4", 111, "width:10em", 112, 
                                                      Device.ER1Port
                , 113, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::LANRAVEL.Core.ERport>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, 
                                                                                                                __value => Device.ER1Port = __value, Device.ER1Port)), 114, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_15(__builder4, 115, 116, LANRAVEL.Core.ERport.S1, 117, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(118, "Serial 1");
                    }
                    ));
                    __builder4.AddMarkupContent(119, "\r\n                 ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_16(__builder4, 120, 121, 
                                 LANRAVEL.Core.ERport.S2
                    , 122, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(123, "Serial 2");
                    }
                    ));
                    __builder4.AddMarkupContent(124, "\r\n                 ");
                    // Picking Both for Ethernet 1 claims both serial ports. Combined with an
                    // active ER1Mode, this hides the Ethernet 2 Mode select in row 5 and shows
                    // that row's "Unavailable" label.
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_17(__builder4, 125, 126, 
                                 LANRAVEL.Core.ERport.Both
                    , 127, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        // This item's text is added as markup rather than as text content, so the
                        // ampersand is written into the HTML as-is instead of being encoded.
                        __builder5.AddMarkupContent(128, "Serial 1 & 2");
                    }
                    ));
                }
                ));
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(129, "\r\n\r\n    ");
            __builder2.OpenComponent<MudBlazor.MudItem>(130);
            __builder2.AddAttribute(131, "Class", "d-inline-flex flex-wrap");
            __builder2.AddAttribute(132, "xs", 12);
            __builder2.AddAttribute(133, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(134, "<div class=\"prop-title-d\">4. Ethernet 2 Mode</div>\r\n        ");
                __builder3.OpenElement(135, "div");
                __builder3.AddAttribute(136, "class", "d-inline-flex");
                // Sets the Ethernet 2 type. Any value other than Data makes row 5 show
                // "Unavailable" and hide its Mode select.
                global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelect_18(__builder3, 137, 138, 
                                      Variant.Outlined
                , 139, "Type", 140, "mr-4", 141, "width:9em", 142, 
                                          Device.E2Mode
                , 143, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::LANRAVEL.Core.EthMode>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, 
                                                                                                        __value => Device.E2Mode = __value, Device.E2Mode)), 144, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_19(__builder4, 145, 146, 
                                 EthMode.Data
                    , 147, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(148, "Data");
                    }
                    ));
                    __builder4.AddMarkupContent(149, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_20(__builder4, 150, 151, 
                                 EthMode.Audio8
                    , 152, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(153, "Audio 8");
                    }
                    ));
                    __builder4.AddMarkupContent(154, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_21(__builder4, 155, 156, 
                                 EthMode.Audio16
                    , 157, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(158, "Audio 16");
                    }
                    ));
                }
                ));
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(159, "\r\n\r\n    ");
            __builder2.OpenComponent<MudBlazor.MudItem>(160);
            __builder2.AddAttribute(161, "Class", "d-inline-flex flex-wrap");
            __builder2.AddAttribute(162, "xs", 12);
            __builder2.AddAttribute(163, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(164, "<div xs=\"6\" class=\"prop-title-d\">5. Ethernet 2 Reroute</div>\r\n        ");
                __builder3.OpenElement(165, "div");
                // The label is hidden only when all three hold: E2Mode is Data, daisy-chain is
                // Disabled, and Ethernet 1 is not rerouting to Both. Example: E2Mode Audio8 makes
                // the first test false, so the label shows whatever the other settings are.
                __builder3.AddAttribute(166, "class", 
                        Device.E2Mode == EthMode.Data && Device.Ser2Ser == LANRAVEL.Core.S2S.Disabled && (Device.ER1Mode != LANRAVEL.Core.ERmode.None && Device.ER1Port != LANRAVEL.Core.ERport.Both || Device.ER1Mode == LANRAVEL.Core.ERmode.None) ? "d-none" : "prop-title-d"
                );
                __builder3.AddContent(167, "Unavailable");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(168, "\r\n        ");
                __builder3.OpenElement(169, "div");
                __builder3.AddAttribute(170, "class", "d-inline-flex");
                // The Mode select is hidden if any of these holds: Ethernet 2 is not in Data mode,
                // daisy-chain is Enabled, or Ethernet 1 is rerouting with port Both. This mirrors
                // row 3, with the extra E2Mode test.
                global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelect_22(__builder3, 171, 172, 
                                      Variant.Outlined
                , 173, "Mode", 174, 
                             Device.E2Mode != LANRAVEL.Core.EthMode.Data || Device.Ser2Ser == LANRAVEL.Core.S2S.Enabled || Device.ER1Mode != LANRAVEL.Core.ERmode.None && Device.ER1Port == LANRAVEL.Core.ERport.Both ? "d-none" : "mr-4"
                , 175, "width:9em", 176, 
                                          Device.ER2Mode
                , 177, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::LANRAVEL.Core.ERmode>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, 
                                                                                                  __value => Device.ER2Mode = __value, Device.ER2Mode)), 178, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_23(__builder4, 179, 180, 
                                 ERmode.None
                    , 181, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(182, "Disabled");
                    }
                    ));
                    __builder4.AddMarkupContent(183, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_24(__builder4, 184, 185, 
                                 ERmode.Rs
                    , 186, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(187, "Resend");
                    }
                    ));
                    __builder4.AddMarkupContent(188, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_25(__builder4, 189, 190, 
                                 ERmode.Rd
                    , 191, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(192, "Redirect");
                    }
                    ));
                }
                ));
                __builder3.AddMarkupContent(193, "\r\n            ");
                // Follows the same rule as the Ethernet 1 Port(s) select. It is visible whenever
                // ER2Mode is not None, even if the Mode select is hidden because E2Mode has since
                // left Data.
                global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelect_26(__builder3, 194, 195, 
                                          Variant.Outlined
                , 196, "Port(s)", 197, Device.ER2Mode == ERmode.None ? "d-none" : "mr-4", 198, "width:10em", 199, 
                                                      Device.ER2Port
                , 200, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::LANRAVEL.Core.ERport>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, 
                                                                                                                __value => Device.ER2Port = __value, Device.ER2Port)), 201, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_27(__builder4, 202, 203, LANRAVEL.Core.ERport.S1, 204, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(205, "Serial 1");
                    }
                    ));
                    __builder4.AddMarkupContent(206, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_28(__builder4, 207, 208, 
                                 LANRAVEL.Core.ERport.S2
                    , 209, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(210, "Serial 2");
                    }
                    ));
                    __builder4.AddMarkupContent(211, "\r\n                ");
                    global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_29(__builder4, 212, 213, 
                                 LANRAVEL.Core.ERport.Both
                    , 214, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddMarkupContent(215, "Serial 1 & 2");
                    }
                    ));
                }
                ));
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(216, "\r\n\r\n    ");
            __builder2.OpenComponent<MudBlazor.MudItem>(217);
            __builder2.AddAttribute(218, "Class", "d-inline-flex flex-wrap");
            __builder2.AddAttribute(219, "xs", 12);
            __builder2.AddAttribute(220, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(221, "<div class=\"prop-title-d\">6. Serial \"Daisy-Chain\"</div>\r\n        ");
                __builder3.OpenElement(222, "div");
                // The "Unavailable" label shows as soon as either Ethernet reroute has a mode
                // other than None.
                __builder3.AddAttribute(223, "class", 
                       Device.ER1Mode == ERmode.None && Device.ER2Mode == ERmode.None ? "d-none" : "prop-title-d"
                );
                __builder3.AddContent(224, "Unavailable");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(225, "\r\n        ");
                __builder3.OpenElement(226, "div");
                __builder3.AddAttribute(227, "class", "d-inline-flex");
                // The daisy-chain select is hidden while either reroute is active. Together with
                // the Ser2Ser Enabled tests in rows 3 and 5, this makes daisy-chain and rerouting
                // exclude each other on screen. Whichever is turned on first hides the controls of
                // the other.
                global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelect_30(__builder3, 228, 229, 
                                      Variant.Outlined
                , 230, "Mode", 231, 
                             Device.ER2Mode != LANRAVEL.Core.ERmode.None || Device.ER1Mode != LANRAVEL.Core.ERmode.None ? "d-none" : "mr-4"
                , 232, "width:9em", 233, 
                                          Device.Ser2Ser
                , 234, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::LANRAVEL.Core.S2S>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, 
                                                                                                __value => Device.Ser2Ser = __value, Device.Ser2Ser)), 235, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    // Offers every S2S member, in ascending order of underlying value as
                    // Enum.GetValues returns them. No item text is passed, so each item's label
                    // comes from MudSelectItem itself. Reusing the same sequence numbers on every
                    // loop pass is how loops are written for the renderer.
                    foreach (var x in Enum.GetValues<LANRAVEL.Core.S2S>())
                    {
                        global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_31(__builder4, 236, 237, 
                               x
                        );
                    }
                }
                ));
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(238, "\r\n\r\n    ");
            __builder2.OpenComponent<MudBlazor.MudItem>(239);
            __builder2.AddAttribute(240, "Class", "d-inline-flex flex-wrap");
            __builder2.AddAttribute(241, "xs", 12);
            __builder2.AddAttribute(242, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(243, "<div class=\"prop-title-d\">7. Port with Priority</div>\r\n        ");
                __builder3.OpenElement(244, "div");
                __builder3.AddAttribute(245, "class", "d-inline-flex");
                // The priority port select has no visibility rules and no margin class, and it
                // binds Device.PortPriority the same way the other rows bind their properties.
                global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelect_32(__builder3, 246, 247, 
                                      Variant.Outlined
                , 248, "Port", 249, "width:9em", 250, 
                                          Device.PortPriority
                , 251, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::LANRAVEL.Core.EncoderPort>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, 
                                                                                           __value => Device.PortPriority = __value, Device.PortPriority)), 252, (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    // Every EncoderPort member becomes an option, so a member added to that enum
                    // appears here with no change to this page.
                    foreach (var x in Enum.GetValues<LANRAVEL.Core.EncoderPort>())
                    {
                        global::__Blazor.LANRAVEL.App.Pages.PortSettings.TypeInference.CreateMudSelectItem_33(__builder4, 253, 254, 
                   x
                        );
                    }
                }
                ));
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Supplied by the enclosing MainLayout. OnParametersSet writes to it, so this page must be
    /// rendered inside that layout, or those assignments throw.
    /// </summary>
    [CascadingParameter] public MainLayout Layout { get; set; }

    /// <summary>
    /// Used as the serial number passed to GetDeviceBySerialNumber. The DefaultDeviceChanged
    /// handler also checks whether it is blank.
    /// </summary>
    [Parameter] public string Id { get; set; }

    [Inject] private NavigationManager NavigationManager { get; set; }

    /// <summary>
    /// The device whose properties the selects bind to, and whose PropertyChanged this page is
    /// subscribed to. DeviceHasChanged replaces it, and Dispose clears it.
    /// </summary>
    private LANRAVEL.Core.Device Device { get; set; }

    /// <summary>
    /// Runs once per component instance, so the static DeviceManager event gets exactly one handler
    /// from this page. Dispose removes that same handler.
    /// </summary>
    protected override void OnInitialized() {
        base.OnInitialized();
        Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
    }

    /// <summary>
    /// Runs before the first render and again whenever route parameters change. It updates the
    /// shared layout's Id, title and MustBeInApp flag, then resolves the device for the current Id.
    /// </summary>
    protected override void OnParametersSet() {
        base.OnParametersSet();
        Layout.Id = Id;
        Layout.Title = "7. Port Settings";
        Layout.MustBeInApp = true;
        DeviceHasChanged();
    }

    /// <summary>
    /// PropertyChanged can be raised outside the renderer's synchronization context. InvokeAsync
    /// moves StateHasChanged onto it, so edits made to the device elsewhere appear on this page.
    /// </summary>
    private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only a page with a blank Id looks its device up again when the default device changes. A
    /// page with an explicit serial number keeps its device.
    /// </summary>
    private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e) {
        if (string.IsNullOrWhiteSpace(Id)) {
            DeviceHasChanged();
        }
    }

    /// <summary>
    /// Compares by reference. If the lookup returns the same device, nothing happens, which avoids
    /// adding a second PropertyChanged handler that would double every redraw. The old handler is
    /// removed before Device is swapped, so the old device stops redrawing this page. The lookup is
    /// expected to return a device, because the subscription line dereferences it.
    /// </summary>
    private void DeviceHasChanged() {
        var d = Program.DeviceManager.GetDeviceBySerialNumber(Id);
        if (Device != d) {
            if (Device != null) {
                Device.PropertyChanged -= Device_PropertyChanged;
            }
            Device = d;
            Device.PropertyChanged += Device_PropertyChanged;
            // Goes through InvokeAsync because this method can also be reached from the
            // DeviceManager event, outside the render context.
            InvokeAsync(StateHasChanged);
        }
    }

/// <summary>
/// Blazor calls this when the page is removed. The DeviceManager event is static and long-lived.
/// Without removing the handler, it would keep this instance reachable and keep calling
/// DeviceHasChanged on a page that is no longer shown.
/// </summary>
public void Dispose()
{
Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
if (Device != null)
{
Device.PropertyChanged -= Device_PropertyChanged;
// Cleared once the device's handler is removed, so this page holds no reference to the device
// after disposal.
Device = null;
}
}
}
}
