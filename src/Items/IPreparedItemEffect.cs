namespace SelroFen.Items
{
    /// <summary>
    /// One effect of an item use, prepared without changing anything until it is applied.
    /// </summary>
    public interface IPreparedItemEffect
    {
        bool HasChange { get; }
        void ApplyPersistent();
        void RollbackPersistent();
        void ApplyAfterCommit();
    }
}
