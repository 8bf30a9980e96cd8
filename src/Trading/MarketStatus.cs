/*
 * Byte-backed market results. Ready aliases None, so both are zero and Done equals one.
 */
namespace SelroFen.Trading
{
    public enum MarketStatus : byte
    {
        None,
        Ready = None,
        Done,
        Changed,
        Insufficient,
        Limit,
        Wait,
        Unavailable,
        Invalid
    }
}
