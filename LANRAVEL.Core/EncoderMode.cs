/*
 * Byte codes for encoder modes, from Passthrough (0) to Newswire3 (6).
 */
namespace LANRAVEL.Core
{
    public enum EncoderMode : byte {
        Passthrough,
        Reencode,
        Null,
        Ready,
        Insert,
        Newswire2,
        Newswire3,
    }
}
