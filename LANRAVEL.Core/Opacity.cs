/*
 * Byte codes for opacity, from Normal (0) to Transparent (4).
 */
namespace LANRAVEL.Core
{
    public enum Opacity : byte {
        Normal,
        Opaque,
        Flash,
        Semitransparent,
        Transparent,
    }
}
