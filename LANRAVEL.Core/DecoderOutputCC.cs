/*
 * Byte codes for decoder caption output: pass through (0) or delete (1).
 */
namespace LANRAVEL.Core
{
    public enum DecoderOutputCC : byte {
        Passthrough,
        Delete,
    }
}
