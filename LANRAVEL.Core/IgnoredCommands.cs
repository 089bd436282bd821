/*
 * Byte codes for which commands are ignored: None 0, Initialize 1, All 2.
 */
namespace LANRAVEL.Core
{
    public enum IgnoredCommands : byte {
        None,
        Initialize,
        All,
    }
}
