/*
 * Decides whether a player is barred from an arena and whether a point or a move enters its padded
 * floor box. The server judges by run membership, a client by its latest snapshot.
 */
using UnityEngine;

namespace SelroFen.Gameplay
{
    /// <summary>Keeps players who are not part of a run outside every active arena floor.</summary>
    public static class DomainArenaBoundary
    {
        public const float Clearance = .8f;

        /// <summary>
        /// The box is in arena local space and reaches from 2 below to 5 above combatCenter,
        /// extending Clearance past each half size: half size 8 gives a floor 17.6 wide.
        /// </summary>
        private static Bounds Floor(DomainArena arena) => new Bounds(
            arena.combatCenter + Vector3.up * 1.5f,
            new Vector3((Mathf.Max(1f, arena.combatHalfSize.x) + Clearance) * 2f, 7f,
                (Mathf.Max(1f, arena.combatHalfSize.y) + Clearance) * 2f));

        public static bool Contains(DomainArena arena, Vector3 point) =>
            Floor(arena).Contains(arena.transform.InverseTransformPoint(point));

        public static bool Crosses(DomainArena arena, Vector3 from, Vector3 to)
        {
            Bounds bounds = Floor(arena);
            from = arena.transform.InverseTransformPoint(from);
            to = arena.transform.InverseTransformPoint(to);
            // A segment with either end inside counts. Otherwise the ray from the start must hit
            // the box within the segment's length, and a zero-length segment outside never
            // crosses.
            if (bounds.Contains(from) || bounds.Contains(to)) return true;
            Vector3 direction = to - from;
            return direction.sqrMagnitude > .000001f &&
                bounds.IntersectRay(new Ray(from, direction.normalized), out float distance) &&
                distance <= direction.magnitude;
        }

        public static bool ReservedFor(DomainArena arena, PlayerShardController player, bool server)
        {
            if (arena == null || arena.rules == null || player == null || player.Shard.Area != arena.rules.area) return false;
            // The server bars a player only when the channel's run has a Holder and the player is
            // not in it.
            if (server) return arena.TryGetRun(player.Shard.Channel, out DomainRun run) && run.Holder != null && !run.Contains(player);
            DomainSnapshot state = player.ClientDomain;
            // A client relies on a snapshot under 3 s old for this arena, area and channel, in a
            // non-idle phase with a defender set, where the player holds neither fighting role.
            return state.Id == arena.rules.id && state.Area == player.Shard.Area &&
                state.Channel == player.Shard.Channel && state.Phase != DomainPhase.Idle &&
                !string.IsNullOrEmpty(state.Defender) && state.Role != DomainRole.Defender &&
                state.Role != DomainRole.Challenger && Time.unscaledTime - player.DomainReceivedAt < 3f;
        }

        public static bool Blocks(PlayerShardController player, Vector3 from, Vector3 to, bool server)
        {
            foreach (DomainArena arena in DomainArena.Active.Values)
                if (ReservedFor(arena, player, server) && Crosses(arena, from, to)) return true;
            return false;
        }

        public static bool BlocksPath(PlayerShardController player, Vector3[] corners, bool server)
        {
            // Each leg between consecutive corners is checked, so fewer than two corners never
            // block.
            for (int i = 1; i < corners.Length; i++)
                if (Blocks(player, corners[i - 1], corners[i], server)) return true;
            return false;
        }
    }
}
