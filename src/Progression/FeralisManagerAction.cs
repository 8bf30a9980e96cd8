/*
 * Names the actions the Feralis manager can request for one Feralis.
 */
namespace SelroFen.Progression
{
    public enum FeralisManagerAction : byte
    {
        Browse,
        Summon,
        Favorite,
        Rename,
        Feed,
        Awaken
    }
}
