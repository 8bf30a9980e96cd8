/*
 * One page of a player's Feralis reserve, with the total count, capacity, collection revision,
 * conversion status and the definitions that can be converted.
 */
using System;

namespace SelroFen.Progression
{
    [Serializable]
    public struct FeralisReservePage
    {
        public string NpcId;
        public int RequestId;
        public int Page;
        public int TotalCount;
        public int Capacity;
        public long Revision;
        public FeralisConversionStatus Status;
        public MonbudRosterMemberSnapshot[] Members;
        public MonbudRosterMemberSnapshot Created;
        /// <summary>
        /// Both Fail and the service's GetReservePage start this and Members as empty arrays, so
        /// readers of those replies never find them null.
        /// </summary>
        public int[] AvailableDefinitions;

        /// <summary>
        /// The empty reply for a converter that is not in the player's area.
        /// </summary>
        public static FeralisReservePage Fail(int requestId, int page, long revision) => new FeralisReservePage
        {
            RequestId = requestId,
            Page = page,
            Revision = revision,
            Status = FeralisConversionStatus.OutOfRange,
            Members = Array.Empty<MonbudRosterMemberSnapshot>(),
            AvailableDefinitions = Array.Empty<int>()
        };
    }
}
