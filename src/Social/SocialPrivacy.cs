/*
 * Splits party experience by how many members are nearby and decides when a member is too far
 * above an enemy or out of range to share. It also holds the serializable people-and-links records
 * for a social list. The split and the range check are independent static helpers.
 */
using System;
using System.Collections.Generic;
using SelroFen.Core;
using UnityEngine;

namespace SelroFen.Social
{
    public static class PartyExperiencePolicy
    {
        public const float ShareRadius = 60f;
        /// <summary>
        /// One member, or five or more, keeps the full 100 percent.
        /// </summary>
        public static int Percent(int nearbyMembers) => nearbyMembers switch { 2 => 60, 3 => 45, 4 => 30, _ => 100 };
        public static long Share(long amount, int members)
        {
            if (amount <= 0) return 0; int percent = Percent(members);
            // Hundreds and the remainder are scaled separately, so the full amount is never
            // multiplied by the percent. For example, 250 with 2 members gives 2*60 + 50*60/100 =
            // 150.
            return amount / 100 * percent + amount % 100 * percent / 100;
        }
        /// <summary>
        /// A gap below zero counts as zero, and the cutoff is at least 1. For example, level 20
        /// against level 15 with cutoff 5 is blocked.
        /// </summary>
        public static bool Blocked(int level, int enemyLevel, int cutoff) => Math.Max(0, level - enemyLevel) >= Math.Max(1, cutoff);
        public static bool InRange(ShardId memberShard, ShardId enemyShard, Vector3 memberPosition, Vector3 enemyPosition)
            => memberShard.Equals(enemyShard) && (memberPosition - enemyPosition).sqrMagnitude <= ShareRadius * ShareRadius;
    }

    [Serializable] public sealed class SocialPerson { public string account, name; public int code; }
    [Serializable] public sealed class SocialLink { public int from, to; public bool accepted; }
    [Serializable] public sealed class SocialBook
    {
        public int version = 1;
        public List<SocialPerson> people = new List<SocialPerson>();
        public List<SocialLink> links = new List<SocialLink>();
    }
}
