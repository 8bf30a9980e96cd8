/*
 * One kind of item effect, found by its key, that prepares a change against a use context.
 */
namespace SelroFen.Items
{
    public interface IItemEffect
    {
        string Key { get; }
        bool IsValid { get; }
        string Summary { get; }
        bool TryPrepare(IItemUseContext context, out IPreparedItemEffect effect, out string message);
    }
}
