/*
 * Byte-backed S2S switch: Disabled 0, Enabled 1.
 */
namespace LANRAVEL.Core
{
    public enum S2S : byte {
        Disabled,
        Enabled,
    }
}
