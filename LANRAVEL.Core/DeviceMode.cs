/*
 * Connection and update stages of a device, valued from 0 (Disconnected) to 7 (App).
 */
namespace LANRAVEL.Core
{
    public enum DeviceMode
    {
        Disconnected,
        ConnectingToBootloader,
        Bootloader,
        UpdatingApp,
        UpdatingFpga,
        FinalizingUpdate,
        ConnectingToApp,
        App,
    }
}
