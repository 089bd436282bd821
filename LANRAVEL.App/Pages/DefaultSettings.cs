/*
 * A Blazor page at "/{Id}/default" offers three buttons that load factory defaults, load user
 * defaults or save user defaults on the device looked up by the route Id as a serial number. Each
 * click runs an async action that moves its own State field from Acting to Succeeded, Failed or
 * TimedOut, rerenders, and returns to Idle three seconds later. While any action is Acting, Busy
 * disables all three buttons. DeviceHasChanged picks up the device on every parameter set and on
 * default-device changes, and subscribes to its PropertyChanged so the page rerenders; Dispose
 * removes both subscriptions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using LANRAVEL.App.Shared;

namespace LANRAVEL.App.Pages
{
    [Route("/{Id}/default")]
    public class DefaultSettings : ComponentBase, IDisposable
    {
        /// <summary>
        /// OnParametersSet writes to this without a null check, so the page has to render inside a
        /// MainLayout that cascades itself.
        /// </summary>
        [CascadingParameter] public MainLayout Layout { get; set; }

        [Inject] private NavigationManager NavigationManager { get; set; }

        [Parameter] public string Id { get; set; }

        #region program

        /// <summary>
        /// This is replaced only in DeviceHasChanged and cleared in Dispose, and
        /// Device_PropertyChanged is attached while it is held.
        /// </summary>
        private LANRAVEL.Core.Device Device { get; set; }

        /// <summary>
        /// This is the life of one button action, and Describe turns each value into that button's
        /// label.
        /// </summary>
        private enum State
        {
            Idle,
            Acting,
            Succeeded,
            Failed,
            TimedOut
        }

        /// <summary>
        /// Each action has its own field, so each button keeps its own label and spinner.
        /// </summary>
        private State LoadFactory = State.Idle;
        private State LoadUser = State.Idle;
        private State SaveUser = State.Idle;

        /// <summary>
        /// This is passed as Disabled to every button, so no other command can be started from this
        /// page while one is Acting.
        /// </summary>
        private bool Busy => LoadFactory == State.Acting
                             || LoadUser == State.Acting
                             || SaveUser == State.Acting;

        private async Task LoadFactoryDefaults()
        {
            LoadFactory = State.Acting;
            // Rendering before the await makes the spinner and the "-ing" label appear while the
            // device call runs.
            await InvokeAsync(StateHasChanged);
            try
            {
                // The token is cancelled after 1000 ms; an OperationCanceledException from the
                // call is reported as TimedOut.
                using (var cts = new CancellationTokenSource(1000))
                {
                    await Device.LoadFactoryDefaultsAsync(cts.Token);
                    // The action stays in Acting for a further 200 ms after the device returns,
                    // before success is shown.
                    await Task.Delay(200);
                    LoadFactory = State.Succeeded;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellations, including the 1000 ms timeout, land here because this handler
                // comes before the general one.
                LoadFactory = State.TimedOut;
            }
            catch (Exception)
            {
                // Any other exception is reported only as Failed, and its details are dropped.
                LoadFactory = State.Failed;
            }

            await InvokeAsync(StateHasChanged);
            // The result label stays for 3000 ms and then the button returns to its idle text.
            await Task.Delay(3000);
            LoadFactory = State.Idle;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// This has the same steps and timings as LoadFactoryDefaults, but drives LoadUser.
        /// </summary>
        private async Task LoadUserDefaults()
        {
            LoadUser = State.Acting;
            await InvokeAsync(StateHasChanged);
            try
            {
                using (var cts = new CancellationTokenSource(1000))
                {
                    await Device.LoadUserDefaultsAsync(cts.Token);
                    await Task.Delay(200);
                    LoadUser = State.Succeeded;
                }
            }
            catch (OperationCanceledException)
            {
                LoadUser = State.TimedOut;
            }
            catch (Exception)
            {
                LoadUser = State.Failed;
            }

            await InvokeAsync(StateHasChanged);
            await Task.Delay(3000);
            LoadUser = State.Idle;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// This has the same steps and timings as LoadFactoryDefaults, but drives SaveUser.
        /// </summary>
        private async Task SaveUserDefaults()
        {
            SaveUser = State.Acting;
            await InvokeAsync(StateHasChanged);
            try
            {
                using (var cts = new CancellationTokenSource(1000))
                {
                    await Device.SaveUserDefaultsAsync(cts.Token);
                    await Task.Delay(200);
                    SaveUser = State.Succeeded;
                }
            }
            catch (OperationCanceledException)
            {
                SaveUser = State.TimedOut;
            }
            catch (Exception)
            {
                SaveUser = State.Failed;
            }

            await InvokeAsync(StateHasChanged);
            await Task.Delay(3000);
            SaveUser = State.Idle;
            await InvokeAsync(StateHasChanged);
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // The subscription is made once per component instance and removed in Dispose.
            Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            // Because this runs on every parameter change, a move to another Id also updates the
            // layout's header values.
            Layout.Id = Id;
            Layout.Title = "9. Default Settings";
            Layout.MustBeInApp = true;

            DeviceHasChanged();
        }

        private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The event can be raised outside the renderer's context, so the rerender is sent
            // through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }

        private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
        {
            // A page bound to a non-blank serial number ignores default-device changes, and only a
            // blank Id looks up its device again here.
            if (string.IsNullOrWhiteSpace(Id))
            {
                DeviceHasChanged();
            }
        }

        private void DeviceHasChanged()
        {
            var device = Program.DeviceManager.GetDeviceBySerialNumber(Id);
            // This is a reference comparison; when the same device comes back, the existing
            // subscription is kept, so handlers are not stacked up.
            if (Device != device)
            {
                if (Device != null)
                {
                    // The old device is detached first so that its property changes no longer
                    // rerender this page.
                    Device.PropertyChanged -= Device_PropertyChanged;
                }
                Device = device;
                Device.PropertyChanged += Device_PropertyChanged;
                InvokeAsync(StateHasChanged);
            }
        }

        public void Dispose()
        {
            Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
            if (Device != null)
            {
                Device.PropertyChanged -= Device_PropertyChanged;
                // Clearing the field means a later DeviceHasChanged will not detach this handler a
                // second time.
                Device = null;
            }
        }

        #endregion

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudGrid>(0);
            builder.AddAttribute(1, "Spacing", 1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
            {
                // For example, while LoadFactory is Acting, the first button shows a spinner with
                // "Loading factory defaults", and all buttons are disabled.
                RenderActionItem(grid, LoadFactoryDefaults, LoadFactory,
                    Describe(LoadFactory,
                        "Load factory defaults",
                        "Loading factory defaults",
                        "Loaded factory defaults",
                        "Loading factory defaults failed",
                        "Loading factory defaults timed out"));
                grid.AddMarkupContent(3, "\r\n    ");
                RenderActionItem(grid, LoadUserDefaults, LoadUser,
                    Describe(LoadUser,
                        "Load user defaults",
                        "Loading user defaults",
                        "Loaded user defaults",
                        "Loading user defaults failed",
                        "Loading user defaults timed out"));
                grid.AddMarkupContent(4, "\r\n    ");
                RenderActionItem(grid, SaveUserDefaults, SaveUser,
                    Describe(SaveUser,
                        "Save user defaults",
                        "Saving user defaults",
                        "Saved user defaults",
                        "Saving user defaults failed",
                        "Saving user defaults timed out"));
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// This builds a full-width grid item (xs 12) holding a filled primary button that runs
        /// onClick, with a spinner and the label inside.
        /// </summary>
        private void RenderActionItem(RenderTreeBuilder builder, Func<Task> onClick, State state, string label)
        {
            builder.OpenComponent<MudItem>(10);
            builder.AddAttribute(11, "xs", 12);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudButton>(13);
                // Creating the callback with this as receiver makes Blazor rerender the component
                // once the handler's task finishes.
                item.AddAttribute(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
                item.AddAttribute(15, "Disabled", Busy);
                item.AddAttribute(16, "Variant", Variant.Filled);
                item.AddAttribute(17, "Color", Color.Primary);
                item.AddAttribute(18, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<MudProgressCircular>(19);
                    // The spinner is always in the tree but hidden with d-none unless this action
                    // is Acting.
                    button.AddAttribute(20, "Class", state == State.Acting ? "ms-n1 me-2" : "d-none");
                    button.AddAttribute(21, "Size", Size.Small);
                    button.AddAttribute(22, "Indeterminate", true);
                    button.CloseComponent();
                    button.AddMarkupContent(23, "\r\n            ");
                    button.OpenComponent<MudText>(24);
                    button.AddAttribute(25, "Typo", Typo.button);
                    button.AddAttribute(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, label)));
                    button.CloseComponent();
                }));
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The default branch returns null and is reached only if State gains a member that has no
        /// case here.
        /// </summary>
        private static string Describe(State state, string idle, string acting, string succeeded, string failed, string timedOut)
        {
            switch (state)
            {
                case State.Idle:
                    return idle;
                case State.Acting:
                    return acting;
                case State.Succeeded:
                    return succeeded;
                case State.Failed:
                    return failed;
                case State.TimedOut:
                    return timedOut;
                default:
                    return null;
            }
        }
    }
}
