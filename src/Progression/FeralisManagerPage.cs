/*
 * One page of the Feralis manager, with the total count, the collection revision and the request
 * status.
 */
using System;

namespace SelroFen.Progression
{
    [Serializable]
    public struct FeralisManagerPage
    {
        public int RequestId;
        public int Page;
        public int Total;
        public long Revision;
        public FeralisManagerEntry[] Entries;
        public FeralisManagerStatus Status;
    }
}
