/*
 * Byte-backed market actions. Query is an alias equal to Browse, so both are zero and Publish is
 * one.
 */
namespace SelroFen.Trading
{
    public enum MarketAction : byte
    {
        Browse,
        Query = Browse,
        Publish,
        Buy,
        Cancel,
        Collect
    }
}
