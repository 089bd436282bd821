/*
 * Byte codes for ERport: S1 is 0, S2 is 1 and Both is 2.
 */
namespace LANRAVEL.Core
{
    public enum ERport : byte {
        S1,
        S2,
        Both,
    }
}
