/*
 * Byte codes for decoder input; OutputDecoder1 aliases Input1, and both equal 1.
 */
namespace LANRAVEL.Core
{
    public enum DecoderInput : byte {
        Encoder,
        Input1,
        OutputDecoder1 = Input1,
    }
}
