/*
 * Collects the combat math and movement helpers for Feralis fights. FeralisCombatCalculator fixes
 * the attack rhythm at a 1.75 s cycle and computes damage from level stats and the element chart.
 * FeralisCombatGeometry derives body sizes and contact distance and steers a NavMeshAgent to a
 * spacing point. FeralisCombatSpacing wraps that steering with a one-second attempt limit and a
 * two-second back-off, keeping its timing state per instance.
 */
using System;
using SelroFen.Feralis;
using UnityEngine;
using UnityEngine.AI;

namespace SelroFen.Feralis
{
    public static class FeralisCombatCalculator
    {
        public const float BaseAttackDurationSeconds = 1.5f;
        public const float AttackRecoverySeconds = 0.25f;
        public const float AttackCycleSeconds = BaseAttackDurationSeconds + AttackRecoverySeconds;
        public const int ReferenceAttackSpeed = 10;
        public const float MinimumAttackSpeedMultiplier = 0.5f;
        public const float MaximumAttackSpeedMultiplier = 2.5f;

        // The cast and visual effect are a fixed 1.5 s, followed by a 0.25 s
        // recovery. Speed therefore has no gameplay effect. The multiplier
        // helpers below remain only for compatibility.
        public static float CalculateAttackSpeedMultiplier(int speed) => 1f;

        public static float CalculateAttackDuration(int speed) => BaseAttackDurationSeconds;

        public static float CalculateAttackCooldown(float baseCooldownSeconds, int speed)
            => AttackCycleSeconds;

        /// <summary>
        /// A skill can never recycle faster than one 1.75 s attack cycle: a 1 s cooldown becomes
        /// 1.75 s, while a 3 s cooldown stays 3 s.
        /// </summary>
        public static float CalculateSkillCooldown(float cooldownSeconds)
            => Math.Max(AttackCycleSeconds, cooldownSeconds);

        /// <summary>
        /// Negative bonuses are ignored: 25 gives 1.25 and -10 gives 1.
        /// </summary>
        public static float CalculateSkillPowerMultiplier(float bonusPercent)
            => 1f + Math.Max(0f, bonusPercent) / 100f;

        /// <summary>Authoritative damage = max(1, (Attack - TargetDefense * 0.5) * skill power * element multiplier).</summary>
        public static int CalculateDamage(
            FeralisDefinition attackerDefinition,
            int attackerLevel,
            FeralisDefinition defenderDefinition,
            int defenderLevel,
            float skillPower = 1f)
        {
            var attacker = FeralisStatCalculator.Calculate(attackerDefinition, attackerLevel);
            var defender = FeralisStatCalculator.Calculate(defenderDefinition, defenderLevel);
            float elementMultiplier = FeralisElementChart.GetDamageMultiplier(
                attackerDefinition.elementType,
                defenderDefinition.elementType);
            // Example: attack 40 against defense 30 gives 40 - 15 = 25. Times skill power 1.2 and
            // advantage 1.25 that is 37.5, which rounds to 38. Skill power is floored at 0.01, and
            // the raw value never drops below 1 before the multipliers.
            float raw = Math.Max(1f, attacker.Attack - defender.Defense * 0.5f);
            return Math.Max(1, (int)Math.Round(raw * Math.Max(0.01f, skillPower) * elementMultiplier, MidpointRounding.AwayFromZero));
        }
    }

    /// <summary>
    /// Bounds spacing attempts for one pursuit and waits before retrying.
    /// </summary>
    public sealed class FeralisCombatSpacing
    {
        /// <summary>
        /// Holds -1 when no spacing attempt is running; otherwise it is the time the current
        /// attempt began.
        /// </summary>
        private float _startedAt = -1f;
        /// <summary>
        /// Time before which TryAdjust refuses to try again.
        /// </summary>
        private float _retryAt;

        public bool TryAdjust(NavMeshAgent agent, Vector3 target, float distance, float speed, float now)
        {
            if (now < _retryAt) return false;
            // An attempt that has run for a second or more is abandoned, and the next try waits 2
            // s, so a unit cannot keep backing away without end.
            if (_startedAt >= 0f && now - _startedAt >= 1f)
            {
                _startedAt = -1f;
                _retryAt = now + 2f;
                return false;
            }
            if (!FeralisCombatGeometry.TryMakeSpace(agent, target, distance, speed))
            {
                // A failed attempt ends without a back-off, so the next call may start a new
                // attempt at once.
                _startedAt = -1f;
                return false;
            }
            // Only the first successful call sets the start time; later successes continue the
            // same attempt.
            if (_startedAt < 0f) _startedAt = now;
            return true;
        }
    }

    public static class FeralisCombatGeometry
    {
        /// <summary>
        /// A missing definition falls back to radius 0.7 and height 1. Sizes floor at 0.2 and the
        /// encounter scale is clamped to 1–5, so radius 0.5 at scale 2 gives 1.
        /// </summary>
        public static float Radius(FeralisDefinition definition, float encounterScale = 1f) =>
            Mathf.Max(0.2f, definition != null ? definition.combatBodyRadius : 0.7f) *
            Mathf.Clamp(encounterScale, 1f, 5f);
        public static float Height(FeralisDefinition definition, float encounterScale = 1f) =>
            Mathf.Max(0.2f, definition != null ? definition.combatBodyHeight : 1f) *
            Mathf.Clamp(encounterScale, 1f, 5f);

        /// <summary>
        /// Two bodies of radius 0.5 touch at 0.5 + 0.5 + 0.15 = 1.15.
        /// </summary>
        public static float ContactDistance(float attackerRadius, float targetRadius) =>
            Mathf.Max(0.2f, attackerRadius) + Mathf.Max(0.2f, targetRadius) + 0.15f;

        public static bool HasClearApproach(NavMeshAgent agent, Vector3 target)
        {
            // A target more than 1.25 higher or lower counts as blocked, as does any NavMesh edge
            // hit by the straight raycast.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh ||
                Mathf.Abs(agent.transform.position.y - target.y) > 1.25f) return false;
            return !agent.Raycast(target, out _);
        }

        public static bool TryMakeSpace(NavMeshAgent agent, Vector3 target, float distance, float speed)
        {
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return false;
            var away = Vector3.ProjectOnPlane(agent.transform.position - target, Vector3.up);
            // Already far enough from the target; no spacing is needed.
            if (away.magnitude >= distance - 0.35f) return false;
            // When the agent stands on the target, it backs away opposite to its facing.
            if (away.sqrMagnitude < 0.001f) away = -agent.transform.forward;
            // Aims at exactly the requested distance from the target along the horizontal away
            // direction, then snaps that point to the NavMesh within 0.4.
            var point = target + away.normalized * distance;
            var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            if (!NavMesh.SamplePosition(point, out var hit, .4f, filter)) return false;
            // Reject a sampled point on a different storey.
            if (Mathf.Abs(hit.position.y - agent.transform.position.y) > .5f) return false;
            if (agent.Raycast(hit.position, out _)) return false;
            // The sampled point must still keep the requested distance.
            if (Vector3.Distance(hit.position, target) < distance - 0.2f) return false;
            // A new path is computed only when there is none, or when the current destination is
            // more than 0.3 units (0.09 squared) from the new point. This avoids re-pathing on
            // every call.
            if (!agent.hasPath || (agent.destination - hit.position).sqrMagnitude > 0.09f)
            {
                var path = new NavMeshPath();
                if (!agent.CalculatePath(hit.position, path) ||
                    path.status != NavMeshPathStatus.PathComplete ||
                    !agent.SetPath(path))
                    return false;
            }
            agent.speed = Mathf.Max(0.1f, speed);
            // The short stopping distance makes the agent reach the spacing point instead of
            // halting early.
            agent.stoppingDistance = 0.1f;
            agent.isStopped = false;
            return true;
        }
    }
}
