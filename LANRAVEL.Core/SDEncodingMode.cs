/*
 * Byte enum of SD encoding targets: VANC and VBI 0, VANC only 1, VBI only 2.
 */
namespace LANRAVEL.Core
{
    public enum SDEncodingMode : byte {
        VANC_and_VBI,
        VANC_only,
        VBI_only,
    }
}
