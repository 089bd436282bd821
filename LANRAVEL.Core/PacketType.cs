/*
 * First byte of each outgoing packet: Get is 0 and Set is 1, with Notify, Ack and Nak following as
 * 2 to 4.
 */
namespace LANRAVEL.Core
{
    internal enum PacketType : byte {
        Get,
        Set,
        Notify,
        Ack,
        Nak,
    }
}
