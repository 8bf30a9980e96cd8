namespace SelroFen.Items
{
    /// <summary>
    /// A use context that can also grant timed adventure stat boosts.
    /// </summary>
    public interface IAdventureItemUseContext : IItemUseContext
    {
        void GrantAdventureStat(AdventureStat stat, float percent, float seconds);
    }
}
