/*
 * Byte-backed bold setting: Off is 0 and On is 1.
 */
namespace LANRAVEL.Core
{
    public enum FontBold : byte {
        Off,
        On,
    }
}
