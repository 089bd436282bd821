/*
 * Byte-backed audio multiplexing choices: both channels, left only or right only.
 */
namespace LANRAVEL.Core
{
    public enum AudioMultiplexing : byte
    {
        LeftAndRight,
        LeftOnly,
        RightOnly,
    }
}
