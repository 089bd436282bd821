/*
 * Field modes with explicit binary values running 0 to 10, so Test is 9 and RemoteBypass is 10;
 * int-backed, unlike most neighbouring enums.
 */
namespace LANRAVEL.Core
{
    public enum CurrentFieldMode
    {
        None          = 0b_0000,
        Bypass        = 0b_0001,
        Reencode      = 0b_0010,
        Null          = 0b_0011,
        Ready         = 0b_0100,
        Insert        = 0b_0101,
        Newswire2     = 0b_0110,
        Newswire3     = 0b_0111,
        Bridge        = 0b_1000,
        Test          = 0b01001,
        RemoteBypass  = 0b01010,
    }
}
