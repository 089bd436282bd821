/*
 * Shared state for the devices collection: one temp folder, one Encoder publishing its device
 * there and one DeviceManager watching it, all built once. Unplug and PlugIn dispose and replace
 * the Encoder, so tests read fixture.Encoder afresh each time. Until is the polling wait every
 * device test uses.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EncoderStandIn;
using LANRAVEL.Core;
using Xunit;

namespace LANRAVEL.Core.Tests
{
    // One watched folder for the whole run: every test that enumerates devices runs in this collection, one at a time.
    [CollectionDefinition("devices", DisableParallelization = true)]
    public class DevicesCollection : ICollectionFixture<EncoderFixture> { }

    public sealed class EncoderFixture : IDisposable
    {
        public const long Serial = 0x35680751DD7C;

        public EncoderFixture()
        {
            // Set before the Encoder and the manager are started.
            Environment.SetEnvironmentVariable("LANRAVEL_DEVICE_FOLDER", Folder);
            Encoder = new Encoder(Serial, Folder);
            Encoder.Start();
            Manager.Start();
        }

        /// <summary>
        /// Static, so every test in the process shares one temp folder.
        /// </summary>
        public static string Folder { get; } = Directory.CreateTempSubdirectory("lanravel-devices").FullName;

        public Encoder Encoder { get; private set; }

        public DeviceManager Manager { get; } = new();

        public Device Device => Manager.GetDeviceBySerialNumber(Serial);

        public void Unplug() => Encoder.Dispose();

        public void PlugIn()
        {
            Encoder = new Encoder(Serial, Folder);
            Encoder.Start();
        }

        /// <summary>
        /// Polls every 50 ms; with the default 10000 the condition is checked at waited 0, 50, …
        /// 10000, and the test fails with "timed out" if it's still false at the last check.
        /// </summary>
        public static async Task Until(Func<bool> condition, int milliseconds = 10000)
        {
            for (var waited = 0; !condition(); waited += 50)
            {
                Assert.True(waited < milliseconds, "timed out");
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// The manager is stopped before the Encoder goes away.
        /// </summary>
        public void Dispose()
        {
            Manager.Stop();
            Encoder.Dispose();
        }
    }
}
