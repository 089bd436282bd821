/*
 * Backs the XDS settings page for the device chosen by the Id route value. Each time parameters
 * are set, it resolves that device by serial number and moves its PropertyChanged subscription
 * from the old device to the new one; any property change then re-renders the page. Flag toggles
 * and the caption test write straight to the device, and a failed caption switch is logged, not
 * rethrown. A default-device change triggers re-resolution only when Id is blank.
 */
using System;
using Microsoft.AspNetCore.Components;
using LANRAVEL.Core;
using Serilog;
using System.ComponentModel;

namespace LANRAVEL.App.Pages
{
  [Route ("/{Id}/xds")]
  public partial class XdsSettings : ComponentBase, IDisposable
  {
    [CascadingParameter]
    public Shared.MainLayout Layout { get; set; }
    [Parameter]
    public string Id { get; set; }
    private Device Device { get; set; }
    /// <summary>
    /// Keeps V, S, L and D in that order, dropping any not set in the device's AvailableVChipFlags
    /// mask. It is re-evaluated on every read.
    /// </summary>
    private IEnumerable<VChipFlag> AvailableFlags => new[] { VChipFlag.V, VChipFlag.S, VChipFlag.L, VChipFlag.D }
      .Where (flag => Device.AvailableVChipFlags.HasFlag (flag));
    private void SetFlag (VChipFlag flag, bool on)
    {
      // Sets or clears a single bit. For example, starting from V|L (5), turning S on gives 7,
      // while turning L off gives 1.
      Device.VChipFlag = on ? Device.VChipFlag | flag : Device.VChipFlag & ~flag;
    }
    private async Task SetCaptionTest (bool enabled)
    {
      try
      {
        await Device.SetCaptionTestEnabledAsync (enabled, CancellationToken.None);
      }
      catch (Exception ex)
      {
        Log.Error (ex, "Failed to switch the caption test");
      }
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
      Layout.Title = "6. XDS & Misc. Settings";
      Layout.MustBeInApp = true;
      DeviceHasChanged ();
    }
    private void Device_PropertyChanged (object sender, PropertyChangedEventArgs e)
    {
      InvokeAsync (StateHasChanged);
    }
    private void DeviceManager_DefaultDeviceChanged (object sender, EventArgs e)
    {
      if (string.IsNullOrWhiteSpace (Id))
        DeviceHasChanged ();
    }
    private void DeviceHasChanged ()
    {
      var current = Program.DeviceManager.GetDeviceBySerialNumber (Id);
      // Reference comparison. The handler is moved only on a real change, so repeated parameter
      // sets for the same device do not add duplicate handlers; current must be non-null, because
      // its event is subscribed to directly.
      if (Device != current)
      {
        if (Device != null)
          Device.PropertyChanged -= Device_PropertyChanged;
        Device = current;
        Device.PropertyChanged += Device_PropertyChanged;
        InvokeAsync (StateHasChanged);
      }
    }
    public void Dispose ()
    {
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
