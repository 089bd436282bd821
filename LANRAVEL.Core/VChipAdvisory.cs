/*
 * Byte enum of five V-chip advisory choices; Disabled is the zero default.
 */
namespace LANRAVEL.Core
{
    public enum VChipAdvisory : byte {
        Disabled,
        Mpa,
        Ustv,
        CanadianEnglish,
        CanadianFrench,
    }
}
