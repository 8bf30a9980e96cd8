/*
 * Picks one companion activity by fixed priority: defeated, combat, recall, eat, then follow or
 * idle. With combat and food both true, the result is Combat.
 */
namespace SelroFen.Gameplay
{
    public static class CompanionActivityPolicy
    {
        public static CompanionActivity Resolve(bool defeated, bool combat,
            bool recall, bool food, bool follow)
        {
            if (defeated) return CompanionActivity.Defeated;
            if (combat) return CompanionActivity.Combat;
            if (recall) return CompanionActivity.Recall;
            if (food) return CompanionActivity.Eat;
            return follow ? CompanionActivity.Follow : CompanionActivity.Idle;
        }
    }
}
