/*
 * int-backed port kinds, from Unknown (0) to Bootloader (4).
 */
namespace LANRAVEL.Core
{
    internal enum PortType
    {
        Unknown,
        AppManagement,
        AppSerial1,
        AppSerial2,
        Bootloader,
    }
}
