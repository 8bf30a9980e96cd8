namespace SelroFen.Items
{
    public enum ItemCategory
    {
        General,
        Consumable,
        Quest,
        /// <summary>
        /// Older name of the general category.
        /// </summary>
        Normal = General
    }
}
