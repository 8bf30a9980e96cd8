namespace SelroFen.Items
{
    /// <summary>
    /// Values index the rarity tables of the glossary and the inventory frames.
    /// </summary>
    public enum ItemRarity
    {
        Normal,
        Common,
        Rare,
        Special,
        Epic,
        Legendary
    }
}
