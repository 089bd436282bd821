/*
 * Blazor page routed at /{Id}/caption that binds to the device found by the route Id as its serial
 * number, re-renders whenever that device raises PropertyChanged, and lets the user set its CDP
 * insertion line. It rebinds on every parameter set and on default-device changes, and Dispose
 * detaches both event handlers.
 */
using System;
using Microsoft.AspNetCore.Components;
using LANRAVEL.Core;
using Serilog;
using System.ComponentModel;

namespace LANRAVEL.App.Pages
{
  [Route ("/{Id}/caption")]
  public partial class CaptionSettings : ComponentBase, IDisposable
  {
    [CascadingParameter]
    public Shared.MainLayout Layout { get; set; }
    [Parameter]
    public string Id { get; set; }
    private Device Device { get; set; }
    private static string CdpInsertionLineName (VideoFormats VideoFormat, int line)
    {
      int ntsc = line + 12;
      int pal = line + 8;
      int hd = line + 9;
      return VideoFormat switch {
        VideoFormats.NTSC      => $"NTSC line {ntsc}",
        VideoFormats.PAL       => $"PAL line {pal}",
        >= VideoFormats.HD and <= VideoFormats.HDLast => $"HD line {hd}",
        _                      => $"VANC line {line + 1} (NTSC {ntsc}, PAL {pal}, HD {hd})",
      };
    }
    private void SetCDPline (int Line)
    {
      Device.CdpInsertionLine = Line;
    }
    #region Life Cycle
    protected override void OnInitialized ()
    {
      base.OnInitialized ();
      Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
    }
    protected override void OnParametersSet ()
    {
      base.OnParametersSet ();
      Layout.Id = Id;
      Layout.Title = "2. Caption Settings";
      Layout.MustBeInApp = true;
      DeviceHasChanged ();
    }
    private void Device_PropertyChanged (object sender, PropertyChangedEventArgs e)
    {
      // InvokeAsync runs the re-render on the component's dispatcher, since the event can be
      // raised from another thread.
      InvokeAsync (StateHasChanged);
    }
    private void DeviceManager_DefaultDeviceChanged (object sender, EventArgs e)
    {
      // Only a page without an Id follows the default device.
      if (string.IsNullOrWhiteSpace (Id))
        DeviceHasChanged ();
    }
    private void DeviceHasChanged ()
    {
      var current = Program.DeviceManager.GetDeviceBySerialNumber (Id);
      if (Device != current)
      {
        // Detach from the old device first so it stops triggering renders of this page.
        if (Device != null)
          Device.PropertyChanged -= Device_PropertyChanged;
        Device = current;
        Device.PropertyChanged += Device_PropertyChanged;
        InvokeAsync (StateHasChanged);
      }
    }
    public void Dispose ()
    {
      // Unsubscribing stops the manager from keeping this disposed component reachable.
      Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
      if (Device != null)
      {
        Device.PropertyChanged -= Device_PropertyChanged;
        Device = null;
      }
    }
    #endregion Life Cycle
  }
}
