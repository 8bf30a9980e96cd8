/*
 * Names the results of a Feralis manager request, such as saved, stale or missing items.
 */
namespace SelroFen.Progression
{
    public enum FeralisManagerStatus : byte
    {
        None,
        Ready,
        Saved,
        FoodOffered,
        Busy,
        Stale,
        LevelRequired,
        MissingItems,
        Invalid,
        SaveFailed
    }
}
