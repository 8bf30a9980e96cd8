namespace SelroFen.Trading
{
    public enum MarketStatus : byte
    {
        None,
        Ready,
        Done,
        Changed,
        Insufficient,
        Limit,
        Wait,
        Unavailable,
        Invalid
    }
}
