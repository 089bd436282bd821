/*
 * Byte enum of transcoder languages: English 0, Spanish 1, French 2.
 */
namespace LANRAVEL.Core
{
    public enum TranscoderLanguage : byte {
        English,
        Spanish,
        French,
    }
}
