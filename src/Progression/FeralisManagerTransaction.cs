/*
 * Declares an empty static class with no members.
 */
namespace SelroFen.Progression
{
    public static class FeralisManagerTransaction
    {
    }
}
