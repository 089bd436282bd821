/*
 * Tracks bytes downloaded for the application and FPGA images, with totals summing both; Reset
 * starts a new update with fresh lengths and zeroed counts.
 */
#nullable enable

namespace LANRAVEL.Core
{
    public class UpdateProgress
    {
        public uint AppLength { get; internal set; }
        public uint FpgaLength { get; internal set; }
        public uint AppDownloaded { get; internal set; }
        public uint FpgaDownloaded { get; internal set; }

        public uint TotalDownloaded => AppDownloaded + FpgaDownloaded;
        public uint TotalLength => AppLength + FpgaLength;

        /// <summary>
        /// With 300 of 1000 bytes done this is 0.3; when both lengths are zero, 0.0/0 gives NaN.
        /// </summary>
        public double OverallProgress => (double)TotalDownloaded / TotalLength;

        internal void Reset(uint appLength, uint fpgaLength)
        {
            FpgaDownloaded = 0;
            AppDownloaded = 0;
            AppLength = appLength;
            FpgaLength = fpgaLength;
        }
    }
}
