/*
 * Byte codes for four baud rates; declaration order sets the values, so _1200 is 0.
 */
namespace LANRAVEL.Core
{
    public enum BaudRate : byte {
        _1200,
        _2400,
        _4800,
        _9600,
    }
}
