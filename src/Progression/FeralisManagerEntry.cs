/*
 * Pairs a roster member snapshot with its favourite and active flags.
 */
using System;

namespace SelroFen.Progression
{
    [Serializable]
    public struct FeralisManagerEntry
    {
        public MonbudRosterMemberSnapshot Member;
        public bool Favorite;
        public bool IsActive;
    }
}
