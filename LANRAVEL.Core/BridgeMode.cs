/*
 * Byte-backed bridge setting: Disabled is 0 and Enabled is 1.
 */
namespace LANRAVEL.Core
{
    public enum BridgeMode : byte {
        Disabled,
        Enabled,
    }
}
