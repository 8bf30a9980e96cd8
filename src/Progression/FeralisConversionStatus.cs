/*
 * Names the outcomes of converting Feralis data or withdrawing from the reserve, stored as a byte.
 */
namespace SelroFen.Progression
{
    public enum FeralisConversionStatus : byte
    {
        None,
        Ready,
        Created,
        Withdrawn,
        Busy,
        Stale,
        InsufficientData,
        ReserveFull,
        OutOfRange,
        InvalidRequest,
        SaveFailed
    }
}
