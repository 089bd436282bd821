/*
 * Byte codes for eight embedded audio channel pairs; value n covers channels 2n+1 and 2n+2.
 */
namespace LANRAVEL.Core
{
    public enum EmbeddedAudioChannel : byte {
        Channels_1_2,
        Channels_3_4,
        Channels_5_6,
        Channels_7_8,
        Channels_9_10,
        Channels_11_12,
        Channels_13_14,
        Channels_15_16,
    }
}
