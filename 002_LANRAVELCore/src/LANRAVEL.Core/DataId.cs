namespace LANRAVEL.Core
{
    internal enum DataId : int {
        Annunciators = 0x01,
        CaptionTest  = 0x64,
        DefaultsV1   = 0x100,
        Networking   = 0x200,
        Version      = 0xFF00,
    }
}
