/*
 * Renders the App component with bUnit at a given route and checks that the markup shows the
 * device that AppFixture plugged in. Open registers services and navigates before App is rendered,
 * so App's router picks the page for that path. Tests share the fixture's Encoder and Program's
 * static DeviceNames, and they check changes through both.
 */
using Bunit;
using LANRAVEL.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Xunit;

namespace LANRAVEL.App.Tests;

// Each page as the app routes it: App's router, MainLayout and the page, for the encoder stand-in's device.
[Collection("app")]
public class PageTests(AppFixture fixture)
{
    /// <summary>
    /// Services are registered before NavigationManager is resolved, because bUnit builds its
    /// service provider on the first resolve and then rejects further registrations.
    /// </summary>
    private static IRenderedComponent<App> Open(BunitContext context, string path)
    {
        // In loose mode, JavaScript calls that were not set up return default values instead of
        // failing the render, which lets MudBlazor components that call into JavaScript render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddMudServices();
        context.Services.AddSingleton<IWebHostEnvironment>(new HostEnvironment());
        context.Services.GetRequiredService<NavigationManager>().NavigateTo(path);
        return context.Render<App>();
    }

    /// <summary>
    /// Each row gives a route, the title expected inside the page's h5 heading, and a fragment of
    /// markup that shows device data arrived; for example, "/35680751DD7C/ports" expects "7. Port
    /// Settings" and value="_1200".
    /// </summary>
    [Theory]
    [InlineData("/", "Devices", "<td data-label=\"Mode\" class=\"mud-table-cell\">App</td>")]
    [InlineData("/35680751DD7C", "Information", "HD 1080I 59.94Hz")]
    [InlineData("/35680751DD7C/encoder", "1. Encoder Settings", "value=\"None\"")]
    [InlineData("/35680751DD7C/caption", "2. Caption Settings", "value=\"HD line 9\"")]
    [InlineData("/35680751DD7C/decoder1", "3. Decoder 1 Options", "value=\"Encoder\"")]
    [InlineData("/35680751DD7C/decoder2", "4. Decoder 2 Options", "value=\"Encoder\"")]
    [InlineData("/35680751DD7C/audio", "5. Audio Settings", "value=\"Channels_1_2\"")]
    [InlineData("/35680751DD7C/xds", "6. XDS &amp; Misc. Settings", "value=\"SoftBypass\"")]
    [InlineData("/35680751DD7C/ports", "7. Port Settings", "value=\"_1200\"")]
    [InlineData("/35680751DD7C/network", "8. Network Settings", "value=\"20\"")]
    [InlineData("/35680751DD7C/default", "9. Default Settings", "Save user defaults")]
    [InlineData("/35680751DD7C/manual", "Manual", "<embed src=\"file/Manual.pdf\"")]
    [InlineData("/35680751DD7C/maintenance", "Maintenance", "Apply update")]
    public async Task PageShowsTheDevice(string path, string title, string shown)
    {
        await using var context = new BunitContext();
        var page = Open(context, path);
        // The check is retried on each render until the device's data shows; the title and the
        // absence of "Searching for device" are checked only after that.
        page.WaitForAssertion(() => Assert.Contains(shown, page.Markup));
        Assert.Contains($"ml-3\">{title}</h5>", page.Markup);
        Assert.DoesNotContain("Searching for device", page.Markup);
    }

    [Fact]
    public async Task PageOfADeviceNotPresentWaitsForIt()
    {
        await using var context = new BunitContext();
        // No device with serial 0xABCD is plugged in, so the page waits; the second render, in a
        // fresh context at a route that has no page, gets the router's not-found text.
        var page = Open(context, "/00000000ABCD/encoder");
        Assert.Contains("Searching for device", page.Markup);
        Assert.Contains("Sorry, there's nothing at this address.", Open(new BunitContext(), "/35680751DD7C/nowhere").Markup);
    }

    [Fact]
    public async Task SwitchGoesToTheDeviceAndThePageShowsWhatItSentBack()
    {
        await using var context = new BunitContext();
        var page = Open(context, "/35680751DD7C/xds");
        // Toggles the first switch on the XDS page; the test waits up to 5 s for the Encoder's
        // Defaults entry at index 21 to become 1, then for the switch to read ON.
        page.FindAll("input[type=checkbox]")[0].Change(true);
        page.WaitForAssertion(() => Assert.Equal(1, fixture.Encoder.Defaults[21]), TimeSpan.FromSeconds(5));
        page.WaitForAssertion(() => Assert.Contains("ON", page.FindAll(".mud-switch")[0].TextContent), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task DeviceNameSetOnTheDevicesPageIsKeptAndShownInTheMenu()
    {
        await using var context = new BunitContext();
        var page = Open(context, "/");
        // The name typed into the devices table is stored in Program.DeviceNames under the serial
        // and appears in the drawer menu; the row's button then clears it, and the indexer gives
        // null, so later tests see no name.
        page.Find("td[data-label=Name] input").Change("Studio A");
        page.WaitForAssertion(() => Assert.Equal("Studio A", Program.DeviceNames[AppFixture.Serial]));
        page.WaitForAssertion(() => Assert.Contains("Studio A", page.Find(".mud-drawer").TextContent));
        page.Find("td[data-label=Name] button").Click();
        page.WaitForAssertion(() => Assert.Null(Program.DeviceNames[AppFixture.Serial]));
    }
}
