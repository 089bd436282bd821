/*
 * Byte codes for line-lift choices, from Lower2Lines (0) to AllToTop4 (3).
 */
namespace LANRAVEL.Core
{
    public enum LiftLines : byte {
        Lower2Lines,
        Lower3Lines,
        Lower4Lines,
        AllToTop4,
    }
}
