/*
 * Sets up shared state for the tests of the "app" collection and holds it for as long as they run.
 * It creates a temporary device folder and plugs an Encoder with a fixed serial into it. It then
 * swaps Program's device-name store for an in-memory one and starts Program.DeviceManager. The
 * constructor blocks until the manager reports the device in App mode with a known app version.
 * Dispose stops the manager before it unplugs the encoder. HostEnvironment supplies the empty
 * web-host environment that the page tests register.
 */
using System.Reflection;
using EncoderStandIn;
using LANRAVEL.App;
using LANRAVEL.Core;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Xunit;

namespace LANRAVEL.App.Tests;

/// <summary>
/// xUnit runs this collection apart from all others, so no other test touches the environment
/// variable or Program's static DeviceManager and DeviceNames while it runs.
/// </summary>
[CollectionDefinition("app", DisableParallelization = true)]
public class AppCollection : ICollectionFixture<AppFixture> { }

// The app's static DeviceManager watching a folder where the encoder stand-in is plugged in, and its names in memory.
public sealed class AppFixture : IDisposable
{
    /// <summary>
    /// Id is Serial written as twelve hex digits: 0x35680751DD7C formatted with X12 gives
    /// "35680751DD7C", the form used in the page paths.
    /// </summary>
    public const long Serial = 0x35680751DD7C;
    public const string Id = "35680751DD7C";

    public AppFixture()
    {
        var folder = Directory.CreateTempSubdirectory("lanravel-devices").FullName;
        // The Encoder takes the folder as an argument; the variable is set before
        // Program.DeviceManager is started.
        Environment.SetEnvironmentVariable("LANRAVEL_DEVICE_FOLDER", folder);
        Encoder = new Encoder(Serial, folder);
        Encoder.Start();
        // Reflection calls the non-public static setter of Program.DeviceNames to install a store
        // on an in-memory connection; if the property or its setter is missing, the null-forgiving
        // chain throws a NullReferenceException.
        typeof(Program).GetProperty("DeviceNames", BindingFlags.NonPublic | BindingFlags.Static)!.GetSetMethod(true)!
            .Invoke(null, new object[] { new DeviceNames("Data Source=:memory:") });
        Program.DeviceManager.Start();
        // Polls every 50 ms; after 200 sleeps, waited reaches 10000 and the Assert throws, so the
        // constructor fails and so does every test in the collection.
        for (var waited = 0; Device.Mode != DeviceMode.App || Device.AppVersion == null; waited += 50)
        {
            Assert.True(waited < 10000, "the encoder stand-in was not found");
            Thread.Sleep(50);
        }
    }

    public Encoder Encoder { get; }

    /// <summary>
    /// Looked up again on each access rather than kept.
    /// </summary>
    public Device Device => Program.DeviceManager.GetDeviceBySerialNumber(Serial);

    public void Dispose()
    {
        Program.DeviceManager.Stop();
        Encoder.Dispose();
    }
}

public sealed class HostEnvironment : IWebHostEnvironment
{
    public string WebRootPath { get; set; } = "";
    public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
    public string ApplicationName { get; set; } = "LANRAVEL.App";
    public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
    public string ContentRootPath { get; set; } = "";
    public string EnvironmentName { get; set; } = "Production";
}
