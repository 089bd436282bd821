/*
 * Byte codes for encoder ports; None comes last as 6, not as 0.
 */
namespace LANRAVEL.Core
{
    public enum EncoderPort : byte {
        USB1,
        USB2,
        Serial1,
        Serial2,
        Ethernet1,
        Ethernet2,
        None,
    }
}
