/*
 * Byte-backed bypass setting that chooses soft (0) or hard (1) bypass.
 */
namespace LANRAVEL.Core
{
    public enum BypassSetting : byte {
        SoftBypass,
        HardBypass,
    }
}
