/*
 * Byte codes for incoming caption handling: Ignore 0, ReEnc 1.
 */
namespace LANRAVEL.Core
{
    public enum IncomingCaption : byte {
        Ignore,
        ReEnc,
    }
}
