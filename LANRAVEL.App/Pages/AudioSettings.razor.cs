/*
 * Binds an audio settings page to the device whose serial number is the route Id, and runs a
 * device reset while showing its progress. OnParametersSet and the default-device event both call
 * DeviceHasChanged, which moves the PropertyChanged subscription so that device changes re-render
 * the page. Dispose removes both subscriptions. DisconnectPlayer moves Reset through Acting to an
 * outcome and then back to Idle.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using LANRAVEL.App.Shared;
using LANRAVEL.Core;

namespace LANRAVEL.App.Pages;

[Route("/{Id}/audio")]
public partial class AudioSettings
{
    [CascadingParameter]
    public MainLayout Layout { get; set; }

    [Parameter]
    public string Id { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    private Device Device { get; set; }

    private State Reset = State.Idle;

    enum State
    {
        Idle,
        Acting,
        Succeeded,
        Failed,
        TimedOut
    }

    /// <summary>
    /// True while a reset runs or no player is connected; it reads Device, so DeviceHasChanged must
    /// have set it first.
    /// </summary>
    private bool Busy => Reset == State.Acting | !Device.PlayerConnected;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        Layout.Id = Id;
        Layout.Title = "5. Audio Settings";
        Layout.MustBeInApp = true;
        DeviceHasChanged();
    }

    private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Re-resolves the device only when the route gives no Id, so a page bound to a serial number
    /// ignores default-device changes.
    /// </summary>
    private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Id))
            DeviceHasChanged();
    }
    
    private void DeviceHasChanged()
    {
        var device = Program.DeviceManager.GetDeviceBySerialNumber(Id);
        // Resubscribes only on a real change, unhooking the old device first so it stops
        // re-rendering this page.
        if (Device != device)
        {
            if (Device is not null)
                Device.PropertyChanged -= Device_PropertyChanged;
            Device = device;
            Device.PropertyChanged += Device_PropertyChanged;
            InvokeAsync(StateHasChanged);
        }
    }

    public void Dispose()
    {
        Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
        if (Device is not null)
        {
            Device.PropertyChanged -= Device_PropertyChanged;
            Device = null;
        }
    }

    private async Task DisconnectPlayer()
    {
        Reset = State.Acting;
        await InvokeAsync(StateHasChanged);
        try
        {
            // Cancels the reset after 10000 ms, which lands in the TimedOut branch.
            using var cts = new CancellationTokenSource(10000);
            await Device.ApplyResetAsync(cts.Token);
            await Task.Delay(200);
            Reset = State.Succeeded;
        }
        catch (OperationCanceledException) { Reset = State.TimedOut; }
        catch (Exception) { Reset = State.Failed; }

        await InvokeAsync(StateHasChanged);
        // Keeps the outcome visible for 3 seconds before Reset returns to Idle.
        await Task.Delay(3000);
        Reset = State.Idle;
        await InvokeAsync(StateHasChanged);
    }
}
