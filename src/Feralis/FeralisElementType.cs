namespace SelroFen.Feralis
{
    /// <summary>
    /// Values index the element name tables, so the order is fixed.
    /// </summary>
    public enum FeralisElementType
    {
        Fire,
        Water,
        Nature,
        Ice,
        Holy,
        Ground,
        Dark,
        Electricity,
        Rock,
        Steel
    }
}
