namespace SelroFen.Items
{
    /// <summary>
    /// An item type that can be used from the inventory.
    /// </summary>
    public interface IUsableItem
    {
        bool IsUsable { get; }
        string UseSummary { get; }
        bool TryPrepare(IItemUseContext context, out PreparedItemUse use, out string message);
    }
}
