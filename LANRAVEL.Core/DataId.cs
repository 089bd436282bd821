/*
 * Packet identifiers, sent as 16-bit little-endian values. DefaultsV1 and Defaults are the same
 * 0x100, and later entries are byte offsets into that block, so Foreground2Color is 0x100 + 63 =
 * 0x13F.
 */
namespace LANRAVEL.Core
{
    internal enum DataId : int {
        Annunciators = 0x01,
        CaptionTest  = 0x64,
        DefaultsV1   = 0x100,
        Defaults     = DefaultsV1,
        Foreground2Color   = DefaultsV1 + 63,
        Foreground2Opacity = DefaultsV1 + 64,
        Background2Color   = DefaultsV1 + 65,
        Background2Opacity = DefaultsV1 + 66,
        Window2Color       = DefaultsV1 + 67,
        Window2Opacity     = DefaultsV1 + 68,
        Decode2Vid         = DefaultsV1 + 69,
        GPI5Decoder        = DefaultsV1 + 70,
        Networking   = 0x200,
        Version      = 0xFF00,
    }
}
