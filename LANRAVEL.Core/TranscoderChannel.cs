/*
 * Byte enum of the four transcoder channels, CC1 through CC4, valued 0 to 3.
 */
namespace LANRAVEL.Core
{
    public enum TranscoderChannel : byte {
        CC1,
        CC2,
        CC3,
        CC4,
    }
}
