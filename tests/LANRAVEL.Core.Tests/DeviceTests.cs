/*
 * Drives the one Device held by EncoderFixture through connecting, settings, network and defaults
 * commands, unplugging and disposal. Each test checks both the Device's properties and the bytes
 * the Encoder ends up holding. Each test first waits in InApp, because the device is shared and an
 * earlier test may have left it reconnecting. Changes arrive asynchronously, so checks poll with
 * EncoderFixture.Until instead of asserting at once. The last test swaps the global Serilog logger
 * for a collecting sink and puts the old one back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LANRAVEL.Core;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;
using static LANRAVEL.Core.Tests.EncoderFixture;

namespace LANRAVEL.Core.Tests
{
    // The device jobs through LANRAVEL.Core as the pages use it, against the encoder stand-in.
    [Collection("devices")]
    public class DeviceTests(EncoderFixture fixture)
    {
        /// <summary>
        /// Looked up by serial on every access, so after PlugIn replaces the Encoder this resolves
        /// to whatever device the manager holds now.
        /// </summary>
        private Device Device => fixture.Device;

        /// <summary>
        /// Mode reaches App before the app version is read, so both waits are needed before a test
        /// may rely on the app's settings.
        /// </summary>
        private async Task InApp()
        {
            await Until(() => Device.Mode == DeviceMode.App);
            await Until(() => Device.AppVersion == "2.4.1");
        }

        [Fact]
        public async Task EncoderIsFoundAndReadIntoAppModeAsTheDefaultDevice()
        {
            await InApp();
            Assert.Contains(Device, fixture.Manager);
            // Asking for serial number 0 returns the default device, which here is the Encoder's.
            Assert.Equal(Serial, fixture.Manager.GetDeviceBySerialNumber(0).Id);
            Assert.Equal(EncoderPort.None, Device.Field1Port);
            Assert.Equal(20, Device.UnitIP4);
            Assert.Equal("1.3.0", Device.BootloaderVersion);
            await Until(() => Device.VideoLocked); // the first annunciators come half a second after the port opens
        }

        [Fact]
        public async Task SettingGoesToTheDeviceAndComesBackAsItsNotify()
        {
            await InApp();
            Device.LiftLines = LiftLines.AllToTop4;
            Device.UnitIP3 = 0x7E; // the frame byte travels escaped both ways
            // The properties take the new values asynchronously, once the device sends them back
            // as a notify, so the test polls.
            await Until(() => Device.LiftLines == LiftLines.AllToTop4 && Device.UnitIP3 == 0x7E);
            // The Encoder's own tables confirm the bytes landed: LiftLines at offset 25 of its
            // defaults and UnitIP3 at offset 8 of its networking block.
            Assert.Equal((byte)LiftLines.AllToTop4, fixture.Encoder.Defaults[25]);
            Assert.Equal(0x7E, fixture.Encoder.Networking[8]);

            await Device.SetCaptionTestEnabledAsync(true, CancellationToken.None);
            await Until(() => Device.Test);
        }

        [Fact]
        public async Task SettersKeepTheDevicesRules()
        {
            await InApp();
            Device.Field2Port = EncoderPort.Serial1;
            await Until(() => Device.Field2Port == EncoderPort.Serial1);
            Device.Field1Port = EncoderPort.Serial1;
            // Giving Serial1 to field 1 takes it away from field 2, which falls back to None with
            // Passthrough mode, so one port never serves both fields.
            await Until(() => Device.Field1Port == EncoderPort.Serial1 && Device.Field2Port == EncoderPort.None);
            Assert.Equal(EncoderMode.Passthrough, Device.Field2Mode);

            Device.VChipAdvisory = VChipAdvisory.Ustv;
            await Until(() => Device.VChipAdvisory == VChipAdvisory.Ustv);
            Device.VChipRating = 2;
            // With the Ustv advisory and rating 2, V is the only available flag.
            await Until(() => Device.AvailableVChipFlags == VChipFlag.V);
            Device.VChipFlag = VChipFlag.V | VChipFlag.S;
            // Asking for V|S stores only V at offset 20 of the Encoder's defaults, so flags
            // outside AvailableVChipFlags are dropped.
            await Until(() => fixture.Encoder.Defaults[20] == (byte)VChipFlag.V);

            // Copying NetP2 into NetP1 ends with NetP1 at 5001 and the two ports still different.
            Device.NetP1 = Device.NetP2;
            await Until(() => Device.NetP1 == 5001);
            Assert.NotEqual(Device.NetP1, Device.NetP2);
        }

        [Fact]
        public async Task NetworkCommandsAreAnsweredAndResetRestoresTheFactoryNetwork()
        {
            await InApp();
            Device.UnitIP4 = 77;
            await Until(() => Device.UnitIP4 == 77);
            // A 5-second token makes a silent device fail the test instead of hanging it.
            using var cts = new CancellationTokenSource(5000);
            // Apply pushes the edited network settings and Acquire reads them back, so 77
            // surviving shows they were kept; ApplyReset then returns UnitIP4 to the 20 seen on a
            // fresh device.
            await Device.ApplyNetworkAsync(cts.Token);
            await Device.AcquireNetworkAsync(cts.Token);
            Assert.Equal(77, Device.UnitIP4);
            await Device.ApplyResetAsync(cts.Token);
            Assert.Equal(20, Device.UnitIP4);
        }

        [Fact]
        public async Task DefaultsAreSavedLoadedAndReset()
        {
            await InApp();
            using var cts = new CancellationTokenSource(5000);
            Device.ActTimer = 9;
            await Until(() => Device.ActTimer == 9);
            // Saves 9 as the user defaults; the later 3 is set only on the live settings, so
            // loading user defaults brings back 9, and factory defaults give ActTimer 1 and no
            // field 1 port.
            await Device.SaveUserDefaultsAsync(cts.Token);
            Device.ActTimer = 3;
            await Until(() => Device.ActTimer == 3);
            await Device.LoadUserDefaultsAsync(cts.Token);
            await Until(() => Device.ActTimer == 9);
            await Device.LoadFactoryDefaultsAsync(cts.Token);
            await Until(() => Device.ActTimer == 1 && Device.Field1Port == EncoderPort.None);
        }

        [Fact]
        public async Task UnpluggedDeviceDisconnectsAndComesBackWhenPluggedIn()
        {
            await InApp();
            // Unplug disposes the Encoder; PlugIn starts a new one with the same serial and
            // folder, and the manager brings it back to App mode.
            fixture.Unplug();
            await Until(() => Device.Mode == DeviceMode.Disconnected);
            fixture.PlugIn();
            await InApp();
        }

        [Fact]
        public async Task DisposedDeviceStopsPollingForItsVersion()
        {
            // Filled by the sink on logging threads, so every access locks it.
            var events = new List<LogEvent>();
            var previous = Log.Logger;
            // Debug level so the poll worker's exception messages reach the sink.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(new Collector(events)).CreateLogger();
            try
            {
                // 0x7E57 is 32343 in decimal, the id the assertion looks for in the logged Device
                // property.
                var device = new Device(0x7E57, DeviceExistence.Fictitious);
                await Task.Delay(200); // the poll worker is running
                device.Dispose();
                // The wait leaves room for repeated poll failures to show up after Dispose.
                await Task.Delay(3500);
            }
            finally
            {
                // Restored in finally so a failing test doesn't leave later tests logging into
                // this list.
                Log.Logger = previous;
            }
            // One logged exception from this device is tolerated; more would mean the worker kept
            // polling after Dispose.
            lock (events)
                Assert.True(events.Count(e => e.MessageTemplate.Text == "Exception in version poll worker" && e.Properties["Device"].ToString().Contains("Id: 32343")) <= 1);
        }

        /// <summary>
        /// Serilog sink that appends every event to the test's list under the same lock the
        /// assertion takes.
        /// </summary>
        private sealed class Collector(List<LogEvent> events) : ILogEventSink
        {
            public void Emit(LogEvent logEvent)
            {
                lock (events)
                    events.Add(logEvent);
            }
        }
    }
}
