/*
 * Byte codes for ERmode with explicit values: None 0, Rs 1, Rd 2.
 */
namespace LANRAVEL.Core
{
    public enum ERmode : byte {
        None = 0,
        Rs   = 1,
        Rd   = 2,
    }
}
