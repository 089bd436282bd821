namespace LANRAVEL.Core
{
    public enum DecoderInput : byte {
        Encoder,
        Input1,
    }
}
