/*
 * Byte codes for colors: Normal is 0, then White through Black run from 1 to 8.
 */
namespace LANRAVEL.Core
{
    public enum Color : byte {
        Normal,
        White,
        Green,
        Blue,
        Cyan,
        Red,
        Yellow,
        Magenta,
        Black,
    }
}
