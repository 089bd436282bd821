/*
 * Byte codes for decoder output sources: CC1–CC4 are 0–3, S1–S6 are 4–9, and Off is 10.
 */
namespace LANRAVEL.Core
{
    public enum DecoderOutputSource : byte {
        CC1,
        CC2,
        CC3,
        CC4,
        S1,
        S2,
        S3,
        S4,
        S5,
        S6,
        Off,
    }
}
