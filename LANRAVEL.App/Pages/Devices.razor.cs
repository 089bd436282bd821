/*
 * Keeps the device list page in step with the shared device manager. On initialization it
 * subscribes to collection, default-device and name changes, and hooks PropertyChanged on each
 * device not yet watched. Every handler re-renders through InvokeAsync, because these events can
 * be raised off the renderer's thread. Dispose removes all of these subscriptions, including the
 * per-device ones recorded in the watched list.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Microsoft.AspNetCore.Components;
using LANRAVEL.App.Shared;
using LANRAVEL.Core;

namespace LANRAVEL.App.Pages;

public partial class Devices : ComponentBase, IDisposable
{
    [CascadingParameter] public MainLayout Layout { get; set; }

    /// <summary>
    /// Devices already hooked. WatchDevices uses it so it never subscribes to a device twice, and
    /// Dispose uses it to know what to unhook.
    /// </summary>
    private readonly List<Device> watched = new();

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Program.DeviceManager.CollectionChanged += DeviceManager_CollectionChanged;
        Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
        Program.DeviceNames.NamesChanged += DeviceNames_NamesChanged;
        WatchDevices();
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        Layout.Title = "Devices";
        Layout.MustBeInApp = false;
        Layout.TryUseDefaultDevice();
    }

    private void WatchDevices()
    {
        // Except reads watched lazily, so ToList takes a snapshot first; without it, adding to
        // watched inside the loop would break the enumeration.
        foreach (var device in Program.DeviceManager.Except(watched).ToList())
        {
            device.PropertyChanged += Device_PropertyChanged;
            watched.Add(device);
        }
    }

    private void DeviceManager_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        WatchDevices();
        InvokeAsync(StateHasChanged);
    }

    private void DeviceManager_DefaultDeviceChanged(object? sender, EventArgs e)
        => InvokeAsync(Layout.TryUseDefaultDevice);

    private void Device_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to Mode cause a redraw; changes to any other property are ignored here.
        if (e.PropertyName is nameof(Device.Mode))
            InvokeAsync(StateHasChanged);
    }

    private void DeviceNames_NamesChanged(object? sender, EventArgs e)
        => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Program.DeviceManager.CollectionChanged -= DeviceManager_CollectionChanged;
        Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
        Program.DeviceNames.NamesChanged -= DeviceNames_NamesChanged;
        foreach (var device in watched)
            device.PropertyChanged -= Device_PropertyChanged;
    }
}
