namespace SelroFen.Trading
{
    public enum MarketAction : byte
    {
        Browse,
        Query,
        Publish,
        Buy,
        Cancel,
        Collect
    }
}
