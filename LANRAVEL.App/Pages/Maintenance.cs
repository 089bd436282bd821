/*
 * A Blazor page, built in code from MudBlazor components, for uploading a firmware package,
 * applying it to a device, and sending FPGA reset, microcontroller reset and bootloader commands.
 * The device is looked up by the Id route value through Program.DeviceManager, again each time
 * parameters are set and, for a blank Id, when the default device changes. Device property-change
 * events trigger re-renders, but progress updates only redraw when the mode changes or the rounded
 * kilobyte total grows. Each command handler clears its own error, sets Busy, awaits the device
 * call and keeps any exception for display. An uploaded .zip is buffered in memory until
 * ApplyUpdate hands it to the device and then disposes it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using LANRAVEL.Core;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using LANRAVEL.App.Shared;
using Color = MudBlazor.Color;

namespace LANRAVEL.App.Pages;

[Route("/{Id}/maintenance")]
public class Maintenance : ComponentBase, IDisposable
{
    /// <summary>
    /// OnParametersSet pushes Id, the page title and MustBeInApp into this layout each time
    /// parameters are set.
    /// </summary>
    [CascadingParameter] public MainLayout Layout { get; set; }
    [Parameter] public string Id { get; set; }
    Device Device { get; set; }
    /// <summary>
    /// True while a handler here has set _busy, or while the device reports a mode from UpdatingApp
    /// through FinalizingUpdate, so the buttons stay disabled during an update even when _busy is
    /// false. The range test relies on the declared order of DeviceMode values.
    /// </summary>
    bool Busy
    {
        get => _busy || (Device.Mode >= DeviceMode.UpdatingApp && Device.Mode <= DeviceMode.FinalizingUpdate);
        // Re-renders at once so buttons show as disabled before the awaited device call begins.
        set
        {
            _busy = value;
            StateHasChanged();
        }
    }
    bool _busy = false;

    /// <summary>
    /// Each command keeps its own last exception; it stays on screen until that command runs again
    /// or the device changes.
    /// </summary>
    Exception StrobeProgramException = null;
    Exception EnterBootloaderException = null;
    Exception ExitBootloaderException = null;
    Exception ResetException = null;
    Exception UpdateException = null;

    /// <summary>
    /// Mode and download total at the last progress-driven re-render, compared in
    /// Device_PropertyChanged to skip redraws that would not change the shown text.
    /// </summary>
    DeviceMode lastMode;
    uint lastTotalDownloaded;

    /// <summary>
    /// Status text under the progress bar, shown only while the device is in an update mode. An
    /// FPGA phase with nothing downloaded yet shows the erase message. The default arm covers any
    /// other mode and picks its text by whether either length is known yet.
    /// </summary>
    string UpdateString => Device.Mode switch
    {
        DeviceMode.UpdatingApp => $"Updating app, {ProgressText(Device.UpdateProgress.AppDownloaded, Device.UpdateProgress.AppLength)}",
        DeviceMode.UpdatingFpga =>
            Device.UpdateProgress.FpgaDownloaded != 0
            ? $"Updating FPGA, {ProgressText(Device.UpdateProgress.FpgaDownloaded, Device.UpdateProgress.FpgaLength)}"
            : "Erasing FPGA Please Wait",
        DeviceMode.FinalizingUpdate => "Update complete; rebooting into app",
        _ => Device.UpdateProgress.AppLength == 0 && Device.UpdateProgress.FpgaLength == 0
            ? "Receiving update…"
            : "Entering bootloader…"
    };

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders. Each
    /// nested RenderFragment lambda writes into its own builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(2);
            grid.AddAttribute(3, "Class", "info-title pb-0");
            grid.AddAttribute(4, "xs", 12);
            grid.AddAttribute(5, "ChildContent", (RenderFragment)(title => title.AddContent(6, "Update firmware")));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(7);
            grid.AddAttribute(8, "xs", 12);
            grid.AddAttribute(9, "Class", "d-sm-flex flex-row flex-wrap");
            grid.AddAttribute(10, "ChildContent", (RenderFragment)(item =>
            {
                // The file input is hidden; the "Choose file" button is rendered as a label whose
                // for attribute points at fileInput, so clicking it opens the picker. The accept
                // filter limits the browser dialog to .zip files.
                item.OpenComponent<InputFile>(11);
                item.AddAttribute(12, "id", "fileInput");
                item.AddAttribute(13, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadFile));
                item.AddAttribute(14, "accept", ".zip");
                item.AddAttribute(15, "hidden", true);
                item.CloseComponent();

                item.OpenComponent<MudField>(16);
                item.AddAttribute(17, "Class", "update-name mb-2 mb-sm-0");
                item.AddAttribute(18, "ChildContent", (RenderFragment)(field => field.AddContent(19, updateFileName)));
                item.CloseComponent();

                item.OpenComponent<MudButton>(20);
                item.AddAttribute(21, "Variant", Variant.Filled);
                item.AddAttribute(22, "Class", "ml-sm-4 flex-grow-0 flex-shrink-0");
                item.AddAttribute(23, "Color", Color.Primary);
                item.AddAttribute(24, "HtmlTag", "label");
                item.AddAttribute(25, "for", "fileInput");
                // Disabled during an upload so a second file cannot be picked mid-copy; UploadFile
                // also returns early in that case.
                item.AddAttribute(26, "Disabled", Busy || uploadingUpdateFile);
                item.AddAttribute(27, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<MudProgressCircular>(28);
                    // The spinner is hidden with a CSS class rather than left out, so the button's
                    // child frames stay the same across renders.
                    button.AddAttribute(29, "Class", uploadingUpdateFile ? "ms-n1 me-2" : "d-none");
                    button.AddAttribute(30, "Size", Size.Small);
                    button.AddAttribute(31, "Indeterminate", true);
                    button.CloseComponent();

                    button.OpenComponent<MudText>(32);
                    button.AddAttribute(33, "Typo", Typo.button);
                    button.AddAttribute(34, "ChildContent", (RenderFragment)(text => text.AddContent(35, uploadingUpdateFile ? "Uploading" : "Choose file")));
                    button.CloseComponent();
                }));
                item.CloseComponent();

                item.OpenComponent<MudButton>(36);
                item.AddAttribute(37, "Variant", Variant.Filled);
                item.AddAttribute(38, "Class", "ml-sm-1 flex-grow-0 flex-shrink-0");
                item.AddAttribute(39, "Color", Color.Primary);
                item.AddAttribute(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyUpdate));
                // Enabled only once an upload has produced a buffer and nothing else is running.
                item.AddAttribute(41, "Disabled", Busy || updateFile is null);
                item.AddAttribute(42, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(43, Device.Mode >= DeviceMode.UpdatingApp && Device.Mode <= DeviceMode.FinalizingUpdate
                        ? "Applying update"
                        : "Apply update")));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(44);
            grid.AddAttribute(45, "xs", 12);
            grid.AddAttribute(46, "ChildContent", (RenderFragment)(item =>
            {
                if (Device.Mode >= DeviceMode.UpdatingApp && Device.Mode <= DeviceMode.FinalizingUpdate)
                {
                    item.OpenComponent<MudProgressLinear>(47);
                    item.AddAttribute(48, "Color", Color.Primary);
                    // Max is 1, so OverallProgress is treated as a 0 to 1 fraction. The bar turns
                    // indeterminate while finalizing.
                    item.AddAttribute(49, "Value", (double)Device.UpdateProgress.OverallProgress);
                    item.AddAttribute(50, "Indeterminate", Device.Mode == DeviceMode.FinalizingUpdate);
                    item.AddAttribute(51, "Max", 1d);
                    item.CloseComponent();

                    item.OpenComponent<MudText>(52);
                    item.AddAttribute(53, "Class", "text-right");
                    item.AddAttribute(54, "Typo", Typo.body1);
                    item.AddAttribute(55, "ChildContent", (RenderFragment)(text => text.AddContent(56, UpdateString)));
                    item.CloseComponent();
                }
                else if (UpdateException is not null)
                {
                    // Interpolating the exception uses its ToString, stack trace included.
                    // ErrorText's pre-wrap style keeps the line breaks.
                    item.AddContent(57, ErrorText($"Update failed:\n{UpdateException}"));
                }
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(58);
            grid.AddAttribute(59, "Class", "info-title pb-0");
            grid.AddAttribute(60, "xs", 12);
            grid.AddAttribute(61, "ChildContent", (RenderFragment)(title => title.AddContent(62, "Firmware Commands")));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(63);
            grid.AddAttribute(64, "xs", 12);
            grid.AddAttribute(65, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudButton>(66);
                item.AddAttribute(67, "Variant", Variant.Filled);
                item.AddAttribute(68, "Color", Color.Primary);
                item.AddAttribute(69, "Disabled", Busy);
                item.AddAttribute(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StrobeProgram));
                item.AddAttribute(71, "ChildContent", (RenderFragment)(button => button.AddContent(72, "Reset FPGA")));
                item.CloseComponent();

                item.OpenComponent<MudButton>(73);
                item.AddAttribute(74, "Variant", Variant.Filled);
                item.AddAttribute(75, "Color", Color.Primary);
                item.AddAttribute(76, "Disabled", Busy);
                item.AddAttribute(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
                item.AddAttribute(78, "ChildContent", (RenderFragment)(button => button.AddContent(79, "Reset Microcontroller")));
                item.CloseComponent();

                item.OpenComponent<MudButton>(80);
                item.AddAttribute(81, "Variant", Variant.Filled);
                item.AddAttribute(82, "Color", Color.Primary);
                item.AddAttribute(83, "Disabled", Busy);
                item.AddAttribute(84, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EnterBootloader));
                item.AddAttribute(85, "ChildContent", (RenderFragment)(button => button.AddContent(86, "Enter Bootloader")));
                item.CloseComponent();

                item.OpenComponent<MudButton>(87);
                item.AddAttribute(88, "Variant", Variant.Filled);
                item.AddAttribute(89, "Color", Color.Primary);
                item.AddAttribute(90, "Disabled", Busy);
                item.AddAttribute(91, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitBootloader));
                item.AddAttribute(92, "ChildContent", (RenderFragment)(button => button.AddContent(93, "Exit Bootloader")));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(94);
            grid.AddAttribute(95, "xs", 12);
            grid.AddAttribute(96, "ChildContent", (RenderFragment)(item =>
            {
                // Each error is checked on its own, so several can show at once.
                if (StrobeProgramException is not null)
                    item.AddContent(97, ErrorText($"Strobe PROGRAM failed:\n{StrobeProgramException}"));
                if (ResetException is not null)
                    item.AddContent(98, ErrorText($"Reset failed:\n{ResetException}"));
                if (EnterBootloaderException is not null)
                    item.AddContent(99, ErrorText($"Enter bootloader failed:\n{EnterBootloaderException}"));
                if (ExitBootloaderException is not null)
                    item.AddContent(100, ErrorText($"Exit bootloader failed:\n{ExitBootloaderException}"));
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a fragment rendered in its own region, so its sequence numbers start again at 0.
    /// </summary>
    static RenderFragment ErrorText(string message) => builder =>
    {
        builder.OpenComponent<MudText>(0);
        builder.AddAttribute(1, "Typo", Typo.body1);
        builder.AddAttribute(2, "Color", Color.Error);
        builder.AddAttribute(3, "Style", "white-space:pre-wrap");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, message)));
        builder.CloseComponent();
    };

    /// <summary>
    /// The Busy check stops a second run from a click that arrives before the disabled state has
    /// rendered. The token cancels after 3000 ms. Whatever the device call throws, including on
    /// timeout, is stored and shown.
    /// </summary>
    async Task StrobeProgram(MouseEventArgs e)
    {
        if (Busy) return;
        using var cts = new CancellationTokenSource(3000);
        try
        {
            StrobeProgramException = null;
            Busy = true;
            await Device.ResetFpgaAsync(cts.Token);
        }
        catch (Exception ex)
        {
            StrobeProgramException = ex;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Enters the bootloader and then the app under one 6000 ms token, so both steps together must
    /// finish within six seconds. If the first step throws, the second is skipped.
    /// </summary>
    async Task Reset(MouseEventArgs e)
    {
        if (Busy) return;
        using var cts = new CancellationTokenSource(6000);
        try
        {
            ResetException = null;
            Busy = true;
            await Device.EnterBootloaderAsync(cts.Token);
            await Device.EnterAppAsync(cts.Token);
        }
        catch (Exception ex)
        {
            ResetException = ex;
        }
        finally
        {
            Busy = false;
        }
    }

    async Task EnterBootloader(MouseEventArgs e)
    {
        if (Busy) return;
        using var cts = new CancellationTokenSource(3000);
        try
        {
            EnterBootloaderException = null;
            Busy = true;
            await Device.EnterBootloaderAsync(cts.Token);
        }
        catch (Exception ex)
        {
            EnterBootloaderException = ex;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Leaves the bootloader by asking the device to enter its app, with a 3000 ms limit.
    /// </summary>
    async Task ExitBootloader(MouseEventArgs e)
    {
        if (Busy) return;
        using var cts = new CancellationTokenSource(3000);
        try
        {
            ExitBootloaderException = null;
            Busy = true;
            await Device.EnterAppAsync(cts.Token);
        }
        catch (Exception ex)
        {
            ExitBootloaderException = ex;
        }
        finally
        {
            Busy = false;
        }
    }

    bool uploadingUpdateFile = false;
    MemoryStream updateFile = null;
    /// <summary>
    /// Set while ApplyUpdate has passed the buffer to the device, so Dispose leaves it for
    /// ApplyUpdate's continuation to release.
    /// </summary>
    bool updateFileInUse = false;
    string updateFileName;

    /// <summary>
    /// Clears the last update error and re-renders first, so the file name and spinner show during
    /// the copy.
    /// </summary>
    async Task UploadFile(InputFileChangeEventArgs e)
    {
        if (uploadingUpdateFile) return;
        uploadingUpdateFile = true;
        updateFileName = e.File.Name;
        UpdateException = null;
        StateHasChanged();
        try
        {
            // Any earlier buffer is released before a new one replaces it.
            updateFile?.Dispose();
            updateFile = new MemoryStream();
            // Reads at most 4 * 1024 * 1024 = 4,194,304 bytes. A larger file makes the read throw;
            // the error is stored as UpdateException and the buffer is dropped, so Apply stays
            // disabled.
            using (var updateStream = e.File.OpenReadStream(4 * 1024 * 1024))
                await updateStream.CopyToAsync(updateFile);
        }
        catch (Exception ex)
        {
            UpdateException = ex;
            updateFile?.Dispose();
            updateFile = null;
        }
        finally
        {
            uploadingUpdateFile = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Guards against a second run and against a missing or still-filling buffer.
    /// </summary>
    async Task ApplyUpdate()
    {
        if (Busy || uploadingUpdateFile || updateFile is null) return;
        updateFileInUse = true;
        UpdateException = null;
        Busy = true;
        try
        {
            // The continuation runs whether the download succeeds, fails or is canceled. It
            // disposes and clears the buffer in every case, so each attempt needs a fresh upload.
            // GetResult then rethrows the download's exception so the catch below records it.
            await Device.DownloadUpdatePackageAsync(updateFile).ContinueWith(task =>
            {
                updateFile?.Dispose();
                updateFile = null;
                task.GetAwaiter().GetResult();
            });
        }
        catch (Exception ex)
        {
            UpdateException = ex;
        }
        finally
        {
            updateFileInUse = false;
            Busy = false;
        }
    }

    /// <summary>
    /// Rounds bytes to the nearest kilobyte: 1535 gives 2047 / 1024 = 1, and 1536 gives 2048 / 1024
    /// = 2.
    /// </summary>
    static uint KB(uint i) => (i + 512) / 1024;

    /// <summary>
    /// For example, 51200 of 204800 bytes gives "50/200 KB".
    /// </summary>
    static string ProgressText(uint progress, uint length) => $"{KB(progress)}/{KB(length)} KB";

    /// <summary>
    /// Subscribes once per component instance; Dispose removes the handler.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
    }

    /// <summary>
    /// Runs on every parameter set, so a new Id on the same component instance switches devices
    /// through DeviceHasChanged.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        Layout.Id = Id;
        Layout.Title = "Maintenance";
        Layout.MustBeInApp = false;
        DeviceHasChanged();
    }

    /// <summary>
    /// The event may arrive off the renderer's context, so every re-render goes through
    /// InvokeAsync.
    /// </summary>
    private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Device.Mode) || e.PropertyName == nameof(Device.UpdateProgress))
        {
            // With lastTotalDownloaded at 10240 (10 KB), a total of 10700 still rounds to 10 and
            // is skipped. A total of 10752 rounds to 11 and redraws. A mode change always redraws.
            if (lastMode != Device.Mode || KB(lastTotalDownloaded) < KB(Device.UpdateProgress.TotalDownloaded))
            {
                lastMode = Device.Mode;
                lastTotalDownloaded = Device.UpdateProgress.TotalDownloaded;
                InvokeAsync(StateHasChanged);
            }
        }
        else
            InvokeAsync(StateHasChanged);
    }

    private void DeviceManager_DefaultDeviceChanged(object sender, System.EventArgs e)
    {
        // this method only handles the case where Id is an empty string, in which case
        // the page follows the default device.
        if (string.IsNullOrWhiteSpace(Id))
            DeviceHasChanged();
    }

    /// <summary>
    /// Compares device references, so repeated calls for the same device do nothing.
    /// </summary>
    void DeviceHasChanged()
    {
        var newDevice = Program.DeviceManager.GetDeviceBySerialNumber(Id);
        if (Device != newDevice)
        {
            // Unhooks the old device so its events no longer reach this page.
            if (Device is not null)
                Device.PropertyChanged -= Device_PropertyChanged;
            // Resets busy state, every stored error and the throttle markers, so nothing from the
            // old device carries over. With lastMode at its default, the first mode event redraws
            // unless the mode is also the default.
            Busy = false;
            ExitBootloaderException = null;
            EnterBootloaderException = null;
            ResetException = null;
            StrobeProgramException = null;
            UpdateException = null;
            lastMode = default;
            lastTotalDownloaded = 0;
            Device = newDevice;
            Device.PropertyChanged += Device_PropertyChanged;
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Unhooks both event sources. The buffer is disposed here only when no apply is running;
    /// otherwise ApplyUpdate's continuation disposes it.
    /// </summary>
    public void Dispose()
    {
        Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
        if (Device is not null)
        {
            Device.PropertyChanged -= Device_PropertyChanged;
            Device = null;
        }
        if (!updateFileInUse)
        {
            updateFile?.Dispose();
            updateFile = null;
        }
    }
}
