/*
 * Runs firmware-update and mode-switch jobs through Device against the Encoder's bootloader, then
 * reads back the images, FPGA reset count and mode the Encoder recorded. Image builds
 * deterministic bytes, Package zips named entries into a MemoryStream, and Timeout hands each call
 * its own token. Every test waits for App mode first, and tests that enter the bootloader leave it
 * again, since the device is shared with the collection.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EncoderStandIn;
using LANRAVEL.Core;
using Xunit;
using static LANRAVEL.Core.Tests.EncoderFixture;

namespace LANRAVEL.Core.Tests
{
    // The Maintenance page's jobs through Device, against the encoder stand-in's bootloader.
    [Collection("devices")]
    public class MaintenanceTests(EncoderFixture fixture)
    {
        private Device Device => fixture.Device;

        /// <summary>
        /// Byte i is i*seed + 0x7E cut to a byte, e.g. seed 3 gives 0x7E, 0x81, 0x84, so images
        /// with different seeds differ.
        /// </summary>
        private static byte[] Image(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * seed + 0x7E)).ToArray();

        private static MemoryStream Package(params (string Name, byte[] Data)[] entries)
        {
            var stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when
            // ZipArchive writes its central directory.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
                foreach (var (name, data) in entries)
                    using (var entry = zip.CreateEntry(name).Open())
                        entry.Write(data);
            return stream;
        }

        /// <summary>
        /// A new 20-second token each time it's read.
        /// </summary>
        private static CancellationToken Timeout => new CancellationTokenSource(20000).Token;

        [Fact]
        public async Task UpdatePackageIsDownloadedThroughTheBootloaderAndTheDeviceReturnsToTheApp()
        {
            await Until(() => Device.Mode == DeviceMode.App);
            byte[] app = Image(1000, 3), fpga = Image(300, 7);

            // Each entry lands at its own base address, and the device ends back in App mode.
            await Device.DownloadUpdatePackageAsync(Package(("app.bin", app), ("fpga.bin", fpga)), Timeout);
            Assert.Equal(DeviceMode.App, Device.Mode);
            Assert.Equal(app, fixture.Encoder.Images[Encoder.AppBaseAddress].ToArray());
            Assert.Equal(fpga, fixture.Encoder.Images[Encoder.FpgaBaseAddress].ToArray());
            // AppDownloaded counts the bytes of app.bin, 1000 here.
            Assert.Equal(1000u, Device.UpdateProgress.AppDownloaded);

            fixture.Encoder.Images.Clear();
            // A package with a single entry writes exactly one image, holding that entry's bytes.
            await Device.DownloadUpdatePackageAsync(Package(("fpga.bin", app)), Timeout);
            Assert.Equal(app, Assert.Single(fixture.Encoder.Images).Value.ToArray());
        }

        [Fact]
        public async Task BootloaderIsEnteredAndLeftAndTheFpgaResetInEitherMode()
        {
            await Until(() => Device.Mode == DeviceMode.App);
            var resets = fixture.Encoder.FpgaResets;
            await Device.ResetFpgaAsync(Timeout);
            // In App mode the reset lands later, so the count is polled; in the bootloader it has
            // landed when ResetFpgaAsync returns.
            await Until(() => fixture.Encoder.FpgaResets == resets + 1);

            await Device.EnterBootloaderAsync(Timeout);
            Assert.True(fixture.Encoder.InBootloader);
            Assert.Equal("1.3.0", Device.BootloaderVersion);
            await Device.ResetFpgaAsync(Timeout);
            Assert.Equal(resets + 2, fixture.Encoder.FpgaResets);
            // App-only commands throw InvalidModeException while the bootloader runs.
            await Assert.ThrowsAsync<InvalidModeException>(() => Device.SetCaptionTestEnabledAsync(true, Timeout));

            await Device.EnterAppAsync(Timeout);
            Assert.False(fixture.Encoder.InBootloader);
        }

        [Fact]
        public async Task ErrorAnswerToARecordFailsTheUpdate()
        {
            await Until(() => Device.Mode == DeviceMode.App);
            await Device.EnterBootloaderAsync(Timeout);
            // With NoisyLine the Encoder answers a record with an error, which the download
            // reports as BootloaderCommunicationException.
            fixture.Encoder.NoisyLine = true;
            try
            {
                await Assert.ThrowsAsync<BootloaderCommunicationException>(() => Device.DownloadUpdatePackageAsync(Package(("app.bin", Image(10, 1))), Timeout));
            }
            finally
            {
                // Restored in finally so the Encoder is quiet and the device back in App mode even
                // when the assertion fails.
                fixture.Encoder.NoisyLine = false;
                await Device.EnterAppAsync(Timeout);
            }
        }
    }
}
