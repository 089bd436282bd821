/*
 * Byte codes for data recovery modes, from Off as 0 to NrmlInit as 5.
 */
namespace LANRAVEL.Core
{
    public enum DataRecoveryMode : byte {
        Off,
        Normal,
        Tokenize,
        NoCodes,
        AltCod,
        NrmlInit,
    }
}
