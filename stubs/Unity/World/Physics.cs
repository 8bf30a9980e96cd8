// Stand-in for the Unity engine: Physics queries answered from collider shapes, and trigger messages from overlapping bounds.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point
        {
            get { return m_Point; }
            set { m_Point = value; }
        }

        public float distance
        {
            get { return m_Distance; }
            set { m_Distance = value; }
        }

        public Collider collider => m_Collider;

        /// <summary>
        /// Always the hit collider's own transform here, whereas Unity gives the transform of the
        /// Rigidbody the collider is attached to when there is one.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;

        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        // ---- Queries ----

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return ClosestCast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The array comes out nearest first because AllCasts sorts by distance, whereas Unity
            // leaves the order of RaycastAll results unspecified.
            return AllCasts(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return ClosestCast(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (results == null) return 0;
            List<RaycastHit> hits = AllCasts(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction);
            // Hits are copied nearest first, and any beyond the array's length are left out; Unity
            // leaves the order of these results unspecified.
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 direction = end - start;
            return ClosestCast(start, direction, 0f, direction.magnitude, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider collider in LiveColliders())
            {
                if (!Passes(collider, layerMask, queryTriggerInteraction)) continue;
                if (PhysicsGeometry.SegmentTouches(collider, point0, point1, radius)) found.Add(collider);
            }
            return found.ToArray();
        }

        static bool ClosestCast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query, out RaycastHit hitInfo)
        {
            hitInfo = default;
            List<RaycastHit> hits = AllCasts(origin, direction, radius, maxDistance, layerMask, query);
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            return true;
        }

        // Every collider the cast touches, nearest first.
        static List<RaycastHit> AllCasts(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            Vector3 unit = direction.normalized;
            foreach (Collider collider in LiveColliders())
            {
                if (!Passes(collider, layerMask, query)) continue;
                if (!collider.Cast(origin, unit, radius, maxDistance, out float distance, out Vector3 point)) continue;
                RaycastHit hit = default;
                hit.m_Collider = collider;
                hit.m_Distance = distance;
                hit.m_Point = point;
                hits.Add(hit);
            }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        static bool Passes(Collider collider, int layerMask, QueryTriggerInteraction query)
        {
            // UseGlobal lets triggers through here just as Collide does, whereas Unity follows
            // Physics.queriesHitTriggers for it, which is true unless a project changes it.
            if (collider.isTrigger && query == QueryTriggerInteraction.Ignore) return false;
            int layer = collider.gameObject.layer;
            return layer >= 0 && layer < 32 && (layerMask & (1 << layer)) != 0;
        }

        // The colliders on active objects that are enabled, pruning destroyed ones from the list.
        static List<Collider> LiveColliders()
        {
            List<Collider> live = new List<Collider>();
            List<Collider> all = Collider.s_All;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                Collider collider = all[i];
                if (collider.m_Destroyed || collider.gameObject == null || collider.gameObject.m_Destroyed)
                {
                    all.RemoveAt(i);
                    continue;
                }
                if (collider.IsLive) live.Add(collider);
            }
            live.Reverse();
            return live;
        }

        // ---- Triggers ----

        // The pairs (trigger, other) overlapping at the last pass, keyed with the lower id first.
        static readonly Dictionary<long, TriggerPair> s_Touching = new Dictionary<long, TriggerPair>();

        struct TriggerPair
        {
            public Collider First;
            public Collider Second;
        }

        static readonly Dictionary<Type, MethodInfo> s_EnterMethods = new Dictionary<Type, MethodInfo>();
        static readonly Dictionary<Type, MethodInfo> s_StayMethods = new Dictionary<Type, MethodInfo>();
        static readonly Dictionary<Type, MethodInfo> s_ExitMethods = new Dictionary<Type, MethodInfo>();

        /// <summary>
        /// Called by the player loop each frame after FixedUpdate. Every enabled trigger collider on
        /// an active object is compared with every other such collider; overlapping bounds send
        /// OnTriggerEnter, then OnTriggerStay while they keep overlapping, and OnTriggerExit once
        /// they part, to the MonoBehaviours on both objects. Unity's rule that one of the two
        /// carries a Rigidbody is not kept. Colliders in the same object hierarchy branch (one an
        /// ancestor of the other) do not trigger each other, as parts of one body would not.
        /// A pair whose collider is disabled, deactivated or destroyed is dropped without a message.
        /// </summary>
        internal static void SyncTriggers()
        {
            List<Collider> live = LiveColliders();
            Dictionary<long, TriggerPair> now = new Dictionary<long, TriggerPair>();
            Bounds[] bounds = new Bounds[live.Count];
            for (int i = 0; i < live.Count; i++) bounds[i] = live[i].bounds;

            for (int i = 0; i < live.Count; i++)
            {
                if (!live[i].isTrigger) continue;
                for (int j = 0; j < live.Count; j++)
                {
                    if (i == j) continue;
                    Collider trigger = live[i];
                    Collider other = live[j];
                    // Two triggers meet once, from the lower index.
                    if (other.isTrigger && j < i) continue;
                    if (SameBody(trigger, other)) continue;
                    // Only the axis-aligned world boxes are compared, unlike Unity, which tests
                    // the collider shapes. Two colliders whose boxes meet but whose shapes do not,
                    // such as two spheres near diagonal corners, still get trigger messages here.
                    if (!bounds[i].Intersects(bounds[j])) continue;
                    long key = PairKey(trigger, other);
                    if (now.ContainsKey(key)) continue;
                    now[key] = new TriggerPair { First = trigger, Second = other };
                }
            }

            List<TriggerPair> entered = new List<TriggerPair>();
            List<TriggerPair> stayed = new List<TriggerPair>();
            List<TriggerPair> exited = new List<TriggerPair>();
            foreach (KeyValuePair<long, TriggerPair> pair in now)
            {
                if (s_Touching.ContainsKey(pair.Key)) stayed.Add(pair.Value);
                else entered.Add(pair.Value);
            }
            foreach (KeyValuePair<long, TriggerPair> pair in s_Touching)
            {
                if (now.ContainsKey(pair.Key)) continue;
                TriggerPair old = pair.Value;
                if (old.First.IsLive && old.Second.IsLive) exited.Add(old);
            }

            s_Touching.Clear();
            foreach (KeyValuePair<long, TriggerPair> pair in now) s_Touching[pair.Key] = pair.Value;

            foreach (TriggerPair pair in exited) SendBoth(pair, "OnTriggerExit", s_ExitMethods);
            foreach (TriggerPair pair in entered) SendBoth(pair, "OnTriggerEnter", s_EnterMethods);
            foreach (TriggerPair pair in stayed) SendBoth(pair, "OnTriggerStay", s_StayMethods);
        }

        static bool SameBody(Collider a, Collider b)
        {
            Transform ta = a.transform;
            Transform tb = b.transform;
            return ta == tb || ta.IsChildOf(tb) || tb.IsChildOf(ta);
        }

        static long PairKey(Collider a, Collider b)
        {
            long x = a.GetInstanceID();
            long y = b.GetInstanceID();
            if (x > y)
            {
                long swap = x;
                x = y;
                y = swap;
            }
            return (x << 32) ^ (y & 0xffffffffL);
        }

        static void SendBoth(TriggerPair pair, string message, Dictionary<Type, MethodInfo> cache)
        {
            Send(pair.First, pair.Second, message, cache);
            if (pair.First.IsLive && pair.Second.IsLive) Send(pair.Second, pair.First, message, cache);
        }

        // Unity sends trigger messages to every MonoBehaviour of the object, enabled or not.
        static void Send(Collider receiver, Collider other, string message, Dictionary<Type, MethodInfo> cache)
        {
            if (!receiver.IsLive || !other.IsLive) return;
            MonoBehaviour[] behaviours = receiver.gameObject.GetComponents<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour == null) continue;
                MethodInfo method = FindMessage(behaviour.GetType(), message, cache);
                if (method == null) continue;
                try
                {
                    method.Invoke(behaviour, new object[] { other });
                }
                catch (TargetInvocationException exception)
                {
                    Debug.LogException(exception.InnerException ?? exception, behaviour);
                }
                if (!other.IsLive || !receiver.IsLive) return;
            }
        }

        static MethodInfo FindMessage(Type type, string message, Dictionary<Type, MethodInfo> cache)
        {
            if (cache.TryGetValue(type, out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, new[] { typeof(Collider) }, null);
            }
            cache[type] = found;
            return found;
        }
    }

    /// <summary>Shape arithmetic shared by the colliders and the queries.</summary>
    internal static class PhysicsGeometry
    {
        internal static Vector3 ClosestPointOnSegment(Vector3 a, Vector3 b, Vector3 point)
        {
            Vector3 ab = b - a;
            float lengthSquared = ab.sqrMagnitude;
            if (lengthSquared < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSquared);
            return a + ab * t;
        }

        /// <summary>
        /// Distance along a unit ray to where it first comes within radius of the segment a-b.
        /// False when it never does within maxDistance, or already is at the origin.
        /// </summary>
        internal static bool CastAgainstCapsule(Vector3 origin, Vector3 direction, float maxDistance, Vector3 a, Vector3 b, float radius, out float distance)
        {
            distance = 0f;
            if ((ClosestPointOnSegment(a, b, origin) - origin).sqrMagnitude <= radius * radius) return false;
            float best = float.PositiveInfinity;
            if (RaySphere(origin, direction, a, radius, out float t) && t < best) best = t;
            if (RaySphere(origin, direction, b, radius, out t) && t < best) best = t;

            Vector3 axis = b - a;
            float length = axis.magnitude;
            if (length > 1e-6f)
            {
                Vector3 u = axis / length;
                Vector3 oc = origin - a;
                Vector3 flatDirection = direction - u * Vector3.Dot(direction, u);
                Vector3 flatOffset = oc - u * Vector3.Dot(oc, u);
                float qa = flatDirection.sqrMagnitude;
                float qb = Vector3.Dot(flatOffset, flatDirection);
                float qc = flatOffset.sqrMagnitude - radius * radius;
                float discriminant = qb * qb - qa * qc;
                if (qa > 1e-12f && discriminant >= 0f)
                {
                    float enter = (-qb - Mathf.Sqrt(discriminant)) / qa;
                    float along = Vector3.Dot(oc + direction * enter, u);
                    if (enter >= 0f && along >= 0f && along <= length && enter < best) best = enter;
                }
            }
            if (best > maxDistance) return false;
            distance = best;
            return true;
        }

        static bool RaySphere(Vector3 origin, Vector3 direction, Vector3 centre, float radius, out float distance)
        {
            distance = 0f;
            Vector3 oc = origin - centre;
            float b = Vector3.Dot(oc, direction);
            float c = oc.sqrMagnitude - radius * radius;
            float discriminant = b * b - c;
            if (discriminant < 0f) return false;
            float t = -b - Mathf.Sqrt(discriminant);
            if (t < 0f) return false;
            distance = t;
            return true;
        }

        /// <summary>
        /// Whether a capsule (segment p0-p1 with the radius) touches the collider: alternating
        /// nearest-point steps between the two convex shapes close in on their nearest pair.
        /// </summary>
        internal static bool SegmentTouches(Collider collider, Vector3 p0, Vector3 p1, float radius)
        {
            Vector3 onSegment = Vector3.Lerp(p0, p1, 0.5f);
            Vector3 onCollider = collider.ClosestPoint(onSegment);
            for (int i = 0; i < 16; i++)
            {
                onSegment = ClosestPointOnSegment(p0, p1, onCollider);
                Vector3 next = collider.ClosestPoint(onSegment);
                if ((next - onCollider).sqrMagnitude < 1e-10f)
                {
                    onCollider = next;
                    break;
                }
                onCollider = next;
            }
            return (onCollider - onSegment).sqrMagnitude <= radius * radius;
        }
    }
}
