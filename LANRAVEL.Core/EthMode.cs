/*
 * Byte codes for Ethernet mode: Data 0, Audio8 1, Audio16 2.
 */
namespace LANRAVEL.Core
{
    public enum EthMode : byte {
        Data,
        Audio8,
        Audio16,
    }
}
