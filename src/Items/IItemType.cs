/*
 * Exposes an item type's category and whether it may be discarded.
 */
namespace SelroFen.Items
{
    public interface IItemType
    {
        ItemCategory Category { get; }
        bool AllowsDiscard { get; }
    }
}
