/*
 * Drives a NavMeshAgent toward a spot near a moving anchor, with Move called once per frame with
 * the current time. Move measures how long the agent has made no progress, and after 1.5 s stuck
 * it tries a short sidestep through TryDetour. Otherwise it replans through TryApproach, which
 * tries the preferred point and then a ring around the anchor, each checked by TryCandidate. All
 * checks reuse one NavMeshPath and store the accepted point in _destination, which HasArrived
 * later measures against. Reset clears the plan and stuck timers so the next Move starts afresh.
 */
using UnityEngine;
using UnityEngine.AI;

namespace SelroFen.Gameplay
{
    /// <summary>Nav mesh movement planning with approach candidates and detours when blocked.</summary>
    public sealed class CompanionNavigation
    {
        private NavMeshPath _path;
        private Vector3 _lastProgressPosition;
        private Vector3 _plannedAnchor;
        private Vector3 _destination;
        private float _lastProgressTime;
        private float _nextPlanTime;
        private float _lastPlanTime;
        /// <summary>
        /// -1 means no failing route; otherwise it holds the time of the first failed plan in the
        /// current streak, which keeps BlockedSeconds growing while the agent stands still.
        /// </summary>
        private float _routeFailureTime = -1f;
        private float _nextDetourTime;
        private float _detourUntil;
        private bool _tracking;
        private bool _hasDestination;
        private bool _detouring;

        public float BlockedSeconds { get; private set; }

        public void Reset()
        {
            _tracking = _hasDestination = _detouring = false;
            _nextPlanTime = _nextDetourTime = 0f;
            _routeFailureTime = -1f;
            BlockedSeconds = 0f;
        }

        public bool Move(NavMeshAgent agent, Vector3 anchor, Vector3 preferred, float approachRadius,
            float stoppingDistance, bool attacking, float now,
            float stoppedArrivalSlack = 0.6f)
        {
            _path ??= new NavMeshPath();
            Vector3 position = agent.transform.position;
            // During a detour the reference point follows the agent without refreshing the
            // progress time, so sidestep motion never counts as progress. Otherwise any move of
            // 0.2 m (0.04 squared) restarts the stuck clock.
            if (_detouring) _lastProgressPosition = position;
            else if (!_tracking || (position - _lastProgressPosition).sqrMagnitude >= 0.04f)
            {
                _tracking = true;
                _lastProgressPosition = position;
                _lastProgressTime = now;
            }
            BlockedSeconds = Mathf.Max(0f, now - _lastProgressTime);
            if (_routeFailureTime >= 0f) BlockedSeconds = Mathf.Max(BlockedSeconds, now - _routeFailureTime);
            // A detour runs until its point is reached within 0.18 m or 1.25 s pass; ending it
            // drops the destination so a fresh plan can be made this same frame.
            if (_detouring)
            {
                if (now < _detourUntil && !HasArrived(agent, _destination, 0.18f)) return false;
                _detouring = false;
                _hasDestination = false;
                _nextPlanTime = 0f;
            }
            // Detours are tried at most once per 1.5 s; a failed try only lifts the replan
            // throttle.
            if (BlockedSeconds >= 1.5f && now >= _nextDetourTime)
            {
                _nextDetourTime = now + 1.5f;
                if (TryDetour(agent, anchor))
                {
                    _detouring = true;
                    _detourUntil = now + 1.25f;
                    return false;
                }
                _nextPlanTime = 0f;
            }
            // 0.25 is squared, so the anchor must move more than 0.5 m to force a replan; plans
            // are otherwise throttled to one per 0.35 s and refreshed at least every second.
            bool anchorMoved = (anchor - _plannedAnchor).sqrMagnitude > 0.25f;
            bool pathChanged = agent.isPathStale || (agent.hasPath && agent.pathStatus != NavMeshPathStatus.PathComplete);
            if (now >= _nextPlanTime && (!_hasDestination || anchorMoved || pathChanged || now - _lastPlanTime >= 1f))
            {
                _nextPlanTime = now + 0.35f;
                _lastPlanTime = now;
                _plannedAnchor = anchor;
                _hasDestination = TryApproach(agent, anchor, preferred, approachRadius, attacking);
                if (!_hasDestination)
                {
                    // Only the first failure of a streak is stored; the next successful plan
                    // resets it to -1.
                    if (_routeFailureTime < 0f) _routeFailureTime = now;
                    agent.ResetPath();
                    agent.isStopped = true;
                    return false;
                }
                _routeFailureTime = -1f;
            }
            if (!_hasDestination) return false;
            // A stopped agent gets wider slack so it does not start and stop at the edge: with
            // stopping distance 1 it arrives at 1.08 m while moving, but stays arrived up to 1.6 m
            // with the default slack.
            float arrivalDistance = stoppingDistance + (agent.isStopped ?
                Mathf.Max(0.08f, stoppedArrivalSlack) : 0.08f);
            if (HasArrived(agent, _destination, arrivalDistance))
            {
                agent.ResetPath();
                agent.isStopped = true;
                agent.velocity = Vector3.zero;
                _lastProgressTime = now; BlockedSeconds = 0f;
                return true;
            }
            agent.stoppingDistance = stoppingDistance;
            agent.isStopped = false;
            return false;
        }

        private bool TryApproach(NavMeshAgent agent, Vector3 anchor, Vector3 preferred, float radius, bool attacking)
        {
            if (TryCandidate(agent, anchor, preferred, radius, attacking)) return true;
            // Candidates fan out from the anchor toward the agent's side; if the agent stands on
            // the anchor, world forward is used.
            Vector3 toward = Vector3.ProjectOnPlane(agent.transform.position - anchor, Vector3.up).normalized;
            if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward;
            for (int i = 0; i < 8; i++)
            {
                // Steps run 0, 1, -1, 2, -2, 3, -3, 4 times 45°, so tries go 0°, 45°, -45°, 90°,
                // -90°, 135°, -135° and finally 180°, behind the anchor. The anchor itself is the
                // last try.
                int ring = (i + 1) / 2 * (i % 2 == 0 ? -1 : 1);
                Vector3 candidate = anchor + Quaternion.Euler(0f, ring * 45f, 0f) * toward * radius;
                if (TryCandidate(agent, anchor, candidate, radius, attacking)) return true;
            }
            return TryCandidate(agent, anchor, anchor, radius, attacking);
        }

        /// <summary>
        /// A candidate must snap to the nav mesh within 0.65 m, sit within 1.25 m of the anchor's
        /// height and have a clear nav mesh line to the anchor. When attacking, it must also lie
        /// within radius. Only a complete path is applied to the agent, and only then does
        /// _destination change.
        /// </summary>
        private bool TryCandidate(NavMeshAgent agent, Vector3 anchor, Vector3 requested, float radius, bool attacking)
        {
            var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            if (!NavMesh.SamplePosition(requested, out NavMeshHit hit, 0.65f, filter) ||
                Mathf.Abs(hit.position.y - anchor.y) > 1.25f) return false;
            if (attacking && (hit.position - anchor).sqrMagnitude > radius * radius) return false;
            // && binds tighter than ||, so just one raycast applies: from the candidate to the
            // anchor when attacking, from the anchor to the candidate otherwise.
            if (attacking && NavMesh.Raycast(hit.position, anchor, out _, filter) ||
                !attacking && NavMesh.Raycast(anchor, hit.position, out _, filter)) return false;
            if (!agent.CalculatePath(hit.position, _path) || _path.status != NavMeshPathStatus.PathComplete) return false;
            if (!agent.SetPath(_path)) return false;
            _destination = hit.position;
            return true;
        }

        private bool TryDetour(NavMeshAgent agent, Vector3 anchor)
        {
            // Turned from the way to the anchor, the three tries go sideways (90, -90) and then
            // straight back (180).
            Vector3 towardAnchor = Vector3.ProjectOnPlane(anchor - agent.transform.position, Vector3.up).normalized;
            if (towardAnchor.sqrMagnitude < 0.01f) towardAnchor = agent.transform.forward;
            var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            for (int i = 0; i < 3; i++)
            {
                float angle = i == 0 ? 90f : i == 1 ? -90f : 180f;
                if (!NavMesh.SamplePosition(agent.transform.position + Quaternion.Euler(0f, angle, 0f) * towardAnchor * 1.2f,
                    out NavMeshHit hit, 0.4f, filter)) continue;
                // A snapped point under 0.6 m away would not get the agent clear, so it is
                // skipped. So is a point behind a nav mesh edge or one without a complete path.
                if (Vector3.Distance(hit.position, agent.transform.position) < 0.6f ||
                    NavMesh.Raycast(agent.transform.position, hit.position, out _, filter) ||
                    !agent.CalculatePath(hit.position, _path) ||
                    _path.status != NavMeshPathStatus.PathComplete || !agent.SetPath(_path)) continue;
                _destination = hit.position;
                // The small stopping distance lets the sidestep reach its point; Move sets the
                // caller's stopping distance again on its next frame without arrival.
                agent.stoppingDistance = 0.1f;
                agent.isStopped = false;
                return true;
            }
            return false;
        }

        public static bool HasArrived(NavMeshAgent agent, Vector3 destination, float threshold)
        {
            // Besides the straight distance, the remaining path must fit the threshold, or there
            // is no path. No nav mesh edge may lie between agent and destination, so a point
            // across a wall never counts as reached.
            if (agent.pathPending || (agent.transform.position - destination).sqrMagnitude > threshold * threshold)
                return false;
            return (!agent.hasPath || agent.remainingDistance <= threshold) && !agent.Raycast(destination, out _);
        }

        /// <summary>
        /// Returns the preferred point snapped to the nav mesh when the owner is on the mesh and
        /// the point is within 0.65 m of it. It must also be within 1.25 m of the owner's height,
        /// with nothing on the mesh in between; otherwise the owner's own position is returned.
        /// </summary>
        public static Vector3 SafeFollowPoint(NavMeshAgent owner, Vector3 preferred)
        {
            Vector3 current = owner.transform.position;
            var filter = new NavMeshQueryFilter { agentTypeID = owner.agentTypeID, areaMask = owner.areaMask };
            return owner.enabled && owner.isOnNavMesh &&
                NavMesh.SamplePosition(preferred, out NavMeshHit hit, 0.65f, filter) &&
                Mathf.Abs(hit.position.y - current.y) <= 1.25f && !owner.Raycast(hit.position, out _) ? hit.position : current;
        }
    }
}
