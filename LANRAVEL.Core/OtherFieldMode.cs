/*
 * Byte codes for the other field's mode: Reencode 0, Null 1, Duplicate 2.
 */
namespace LANRAVEL.Core
{
    public enum OtherFieldMode : byte {
        Reencode,
        Null,
        Duplicate,
    }
}
