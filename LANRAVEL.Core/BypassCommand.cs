/*
 * Byte-backed bypass commands: Bypass is 0 and Reset is 1.
 */
namespace LANRAVEL.Core
{
    public enum BypassCommand : byte {
        Bypass,
        Reset,
    }
}
