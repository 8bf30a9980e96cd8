/*
 * Notification topics. None is the zero default, and Manual is the last value, ten.
 */
namespace SelroFen.UI
{
    public enum NotificationTopic
    {
        None,
        RewardsAndAchievements,
        Character,
        Feralis,
        Season,
        Achievements,
        Market,
        Social,
        Party,
        Missions,
        Manual
    }
}
