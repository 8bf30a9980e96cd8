/*
 * Serializable value type that pairs a reward entry Id with its Claimed and Available flags.
 */
using System;

namespace SelroFen.Progression
{
    [Serializable]
    public struct RewardEntrySnapshot
    {
        public string Id;
        public bool Claimed;
        public bool Available;
    }
}
