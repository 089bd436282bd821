/*
 * Shows the manual page for the device resolved from the route Id, and sets the shared layout each
 * time parameters change. It subscribes to the resolved device's PropertyChanged and to
 * default-device changes so the page rerenders, and Dispose removes both subscriptions.
 */
using Microsoft.AspNetCore.Components;
using LANRAVEL.Core;
using LANRAVEL.App.Shared;
namespace LANRAVEL.App.Pages;

[Route("/{Id}/manual")]
public partial class Manual : ComponentBase, IDisposable
{
  [CascadingParameter] public MainLayout Layout { get; set; }
  [Parameter]          public string     Id     { get; set; }

  private Device Device { get; set; }

  protected override void OnInitialized()
  {
    base.OnInitialized();
    Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
  }

  protected override void OnParametersSet()
  {
    base.OnParametersSet();
    Layout.Id          = Id;
    Layout.Title       = "Manual";
    Layout.MustBeInApp = false;

    DeviceHasChanged();
  }

  private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    // InvokeAsync runs the rerender on the component's dispatcher, because the event may fire off
    // the rendering thread.
    InvokeAsync(StateHasChanged);
  }

  private void DeviceManager_DefaultDeviceChanged(object? sender, System.EventArgs e)
  {
    if (!DeviceManager.IsValidSerialNumber(Id))
    {
      DeviceHasChanged();
    }
  }

  private void DeviceHasChanged()
  {
    var selectedDevice = Program.DeviceManager.GetDeviceBySerialNumber(Id);

    // Skipping an unchanged device avoids adding a second handler to the same device.
    if (!ReferenceEquals(Device, selectedDevice))
    {
      if (Device is not null)
      {
        Device.PropertyChanged -= Device_PropertyChanged;
      }

      Device = selectedDevice;
      Device.PropertyChanged += Device_PropertyChanged;

      InvokeAsync(StateHasChanged);
    }
  }

  public void Dispose()
  {
    // Unsubscribing stops the manager's event from keeping this disposed component alive and still
    // calling into it.
    Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
    if (Device is not null)
    {
      Device.PropertyChanged -= Device_PropertyChanged;
      Device = null;
    }
  }
}
