/*
 * Byte-backed underline setting: Normal 0, Enabled 1, Disabled 2, matching FontItalics.
 */
namespace LANRAVEL.Core
{
    public enum FontUnderline : byte {
        Normal,
        Enabled,
        Disabled,
    }
}
