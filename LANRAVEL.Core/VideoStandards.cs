/*
 * Byte enum of four video standards; ThreeG_B is 2, ThreeG_A is 3.
 */
namespace LANRAVEL.Core
{
    public enum VideoStandards : byte {
        SD,
        HD,
        ThreeG_B,
        ThreeG_A,
    }
}
