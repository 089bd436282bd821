/*
 * Byte-backed italics setting with three states: Normal 0, Enabled 1, Disabled 2.
 */
namespace LANRAVEL.Core
{
    public enum FontItalics : byte {
        Normal,
        Enabled,
        Disabled,
    }
}
