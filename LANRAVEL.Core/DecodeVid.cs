/*
 * Byte codes for decoded video: Normal 0, Black 1, Green 2.
 */
namespace LANRAVEL.Core
{
    public enum DecodeVid : byte {
        Normal,
        Black,
        Green,
    }
}
