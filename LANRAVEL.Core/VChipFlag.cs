/*
 * Byte bit flags V, S, L and D, one bit each; None is zero.
 */
namespace LANRAVEL.Core
{
    [System.Flags]
    public enum VChipFlag : byte {
        None = 0,
        V = 1,
        S = 2,
        L = 4,
        D = 8,
    }
}
