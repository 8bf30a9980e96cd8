/*
 * Identifies a shard by area id and channel number, comparing the area case-insensitively.
 */
using System;

namespace SelroFen.Core
{
    [Serializable]
    public struct ShardId : IEquatable<ShardId>
    {
        public string Area;
        public int Channel;

        public ShardId(string area, int channel)
        {
            Area = area;
            Channel = channel;
        }

        public bool Equals(ShardId other)
        {
            return string.Equals(Area, other.Area, StringComparison.OrdinalIgnoreCase) &&
                   Channel == other.Channel;
        }

        public override bool Equals(object obj)
        {
            return obj is ShardId other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Lowercasing keeps hashing consistent with Equals, so Town:1 and town:1 land in the
            // same dictionary slot.
            return HashCode.Combine(Area?.ToLowerInvariant(), Channel);
        }

        public override string ToString()
        {
            return $"{Area}:{Channel}";
        }
    }
}
