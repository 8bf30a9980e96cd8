// Stand-in for the Unity engine: Collider, BoxCollider, CapsuleCollider, TerrainCollider and Rigidbody, shapes kept from the transform.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A collider keeps its shape in its object's local space; the queries in Physics and the
    /// trigger pass read the world shape from the transform each time they look.
    /// </summary>
    public class Collider : Component
    {
        // Every collider made, so Physics can look through them; destroyed ones are pruned there.
        internal static readonly List<Collider> s_All = new List<Collider>();

        bool m_Enabled = true;

        public Collider()
        {
            s_All.Add(this);
        }

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool isTrigger { get; set; }

        /// <summary>The world-space axis-aligned box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds result = ComputeWorldBounds();
                return result;
            }
        }

        /// <summary>The point on (or inside) the collider nearest to the position.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            return ClosestPointOnShape(position);
        }

        /// <summary>True while the collider takes part in queries and triggers.</summary>
        internal bool IsLive
        {
            get
            {
                if (m_Destroyed || !m_Enabled) return false;
                GameObject owner = gameObject;
                return owner != null && !owner.m_Destroyed && owner.activeInHierarchy;
            }
        }

        // A plain collider has no volume: it is the point at its transform.
        internal virtual Bounds ComputeWorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        internal virtual Vector3 ClosestPointOnShape(Vector3 position)
        {
            return transform.position;
        }

        /// <summary>
        /// Casts a sphere of the given radius (0 for a ray) along a normalized direction. Gives the
        /// distance travelled until the sphere first touches the shape, or false when it misses or
        /// the start already touches it (Unity ignores colliders a cast starts inside).
        /// </summary>
        internal virtual bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance, out Vector3 point)
        {
            distance = 0f;
            point = Vector3.zero;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds ComputeWorldBounds()
        {
            Transform t = transform;
            Vector3 half = size * 0.5f;
            Bounds result = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? -half.x : half.x,
                    (i & 2) == 0 ? -half.y : half.y,
                    (i & 4) == 0 ? -half.z : half.z);
                result.Encapsulate(t.TransformPoint(center + corner));
            }
            return result;
        }

        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = t.InverseTransformPoint(position) - center;
            Vector3 half = size * 0.5f;
            Vector3 clamped = new Vector3(
                Mathf.Clamp(local.x, -Mathf.Abs(half.x), Mathf.Abs(half.x)),
                Mathf.Clamp(local.y, -Mathf.Abs(half.y), Mathf.Abs(half.y)),
                Mathf.Clamp(local.z, -Mathf.Abs(half.z), Mathf.Abs(half.z)));
            if (clamped == local) return position;
            return t.TransformPoint(center + clamped);
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance, out Vector3 point)
        {
            distance = 0f;
            point = Vector3.zero;
            Transform t = transform;
            // The cast is made in the box's own space, where the box is axis aligned. The local
            // ray is an affine image of the world ray, so the parameter along it is the same.
            Vector3 localOrigin = t.InverseTransformPoint(origin) - center;
            Vector3 localDirection = t.InverseTransformVector(direction);
            Vector3 scale = t.lossyScale;
            Vector3 half = new Vector3(
                Mathf.Abs(size.x * 0.5f) + radius / Mathf.Max(Mathf.Abs(scale.x), 1e-6f),
                Mathf.Abs(size.y * 0.5f) + radius / Mathf.Max(Mathf.Abs(scale.y), 1e-6f),
                Mathf.Abs(size.z * 0.5f) + radius / Mathf.Max(Mathf.Abs(scale.z), 1e-6f));

            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            if (!Slab(localOrigin.x, localDirection.x, half.x, ref enter, ref exit)) return false;
            if (!Slab(localOrigin.y, localDirection.y, half.y, ref enter, ref exit)) return false;
            if (!Slab(localOrigin.z, localDirection.z, half.z, ref enter, ref exit)) return false;
            if (enter < 0f || enter > maxDistance || enter > exit) return false;
            distance = enter;
            Vector3 centre = origin + direction * enter;
            point = radius > 0f ? ClosestPointOnShape(centre) : centre;
            return true;
        }

        static bool Slab(float origin, float direction, float half, ref float enter, ref float exit)
        {
            if (Mathf.Abs(direction) < 1e-9f)
            {
                return origin >= -half && origin <= half;
            }
            float a = (-half - origin) / direction;
            float b = (half - origin) / direction;
            if (a > b)
            {
                float swap = a;
                a = b;
                b = swap;
            }
            if (a > enter) enter = a;
            if (b < exit) exit = b;
            return enter <= exit;
        }
    }

    /// <summary>A capsule along one local axis (0 x, 1 y, 2 z), as GameObject.CreatePrimitive gives.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public int direction { get; set; } = 1;

        // The world segment between the two sphere centres and the world radius.
        void WorldShape(out Vector3 a, out Vector3 b, out float worldRadius)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = Mathf.Abs(direction == 0 ? scale.x : direction == 2 ? scale.z : scale.y);
            float crossScale = direction == 0 ? Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))
                : direction == 2 ? Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y))
                : Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            worldRadius = Mathf.Abs(radius) * crossScale;
            float halfLength = Mathf.Max(0f, Mathf.Abs(height) * axisScale * 0.5f - worldRadius);
            Vector3 worldCenter = t.TransformPoint(center);
            Vector3 worldAxis = t.TransformDirection(axis).normalized;
            a = worldCenter - worldAxis * halfLength;
            b = worldCenter + worldAxis * halfLength;
        }

        internal override Bounds ComputeWorldBounds()
        {
            WorldShape(out Vector3 a, out Vector3 b, out float r);
            Bounds result = new Bounds(a, Vector3.one * (2f * r));
            result.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return result;
        }

        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            WorldShape(out Vector3 a, out Vector3 b, out float r);
            Vector3 onSegment = PhysicsGeometry.ClosestPointOnSegment(a, b, position);
            Vector3 offset = position - onSegment;
            if (offset.sqrMagnitude <= r * r) return position;
            return onSegment + offset.normalized * r;
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance, out Vector3 point)
        {
            WorldShape(out Vector3 a, out Vector3 b, out float r);
            if (!PhysicsGeometry.CastAgainstCapsule(origin, direction, maxDistance, a, b, r + radius, out distance))
            {
                point = Vector3.zero;
                return false;
            }
            Vector3 centre = origin + direction * distance;
            point = radius > 0f ? ClosestPointOnShape(centre) : centre;
            return true;
        }
    }

    /// <summary>A terrain's collider; the stand-in has no terrain data, so it has no volume.</summary>
    public class TerrainCollider : Collider
    {
    }

    /// <summary>A body's settings, held; the stand-in simulates no forces.</summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }

        public bool detectCollisions { get; set; } = true;
    }
}
