/*
 * int-backed levels of device existence: Fictitious 0, Tentative 1, Real 2.
 */
namespace LANRAVEL.Core
{
    public enum DeviceExistence
    {
        Fictitious,
        Tentative,
        Real,
    }
}
