/*
 * Holds the key and display name under which the bonus payment system is exposed.
 */
namespace Lanravel.Core
{
    public class LanravelConstants
    {
        public const string BonusSystemKey = "lanravel_bonus_key";
        public const string BonusSystemName = "LANRAVEL Bonus";
    }
}
