namespace SelroFen.Items
{
    /// <summary>
    /// What an item effect may read and change while an item is used.
    /// </summary>
    public interface IItemUseContext
    {
        string ItemId { get; }
        string ActiveAnimalId { get; }
        int AnimalHealth { get; set; }
        int MaximumAnimalHealth { get; }
        void GrantMovementSpeed(string key, MovementEffectTarget target, float percent, float seconds);
    }
}
