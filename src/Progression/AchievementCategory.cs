namespace SelroFen.Progression
{
    /// <summary>
    /// The order follows the achievement view's category tabs.
    /// </summary>
    public enum AchievementCategory
    {
        Journey,
        Collection,
        Quality,
        Prismatic,
        Mastery
    }
}
