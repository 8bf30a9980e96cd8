// Stand-in for the Unity engine: UnityEngine.AI (NavMesh, NavMeshAgent, paths), an open flat world where every point is walkable.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathInvalid = 2
    }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance = 0,
        HighQualityObstacleAvoidance = 4
    }

    public struct NavMeshHit
    {
        internal Vector3 m_Position;

        public Vector3 position
        {
            get { return m_Position; }
            set { m_Position = value; }
        }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }

        public int areaMask { get; set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    /// <summary>A path's corners, from its start to its end, and whether it reaches the end.</summary>
    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];
        internal NavMeshPathStatus m_Status = NavMeshPathStatus.PathInvalid;

        public Vector3[] corners => (Vector3[])m_Corners.Clone();

        public NavMeshPathStatus status => m_Status;

        public int GetCornersNonAlloc(Vector3[] results)
        {
            if (results == null) return 0;
            int count = System.Math.Min(results.Length, m_Corners.Length);
            System.Array.Copy(m_Corners, results, count);
            return count;
        }

        internal void SetStraight(Vector3 from, Vector3 to)
        {
            m_Corners = new[] { from, to };
            m_Status = NavMeshPathStatus.PathComplete;
        }

        internal void SetInvalid()
        {
            m_Corners = new Vector3[0];
            m_Status = NavMeshPathStatus.PathInvalid;
        }
    }

    /// <summary>
    /// The navigation mesh of an open flat world: every finite point is on it, every straight
    /// line between two points is clear, and every path is the straight line.
    /// </summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Unity's built-in area names, by index.
        static readonly string[] s_AreaNames = { "Walkable", "Not Walkable", "Jump" };

        static bool IsFinite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!IsFinite(sourcePosition) || maxDistance < 0f) return false;
            hit.m_Position = sourcePosition;
            return true;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            return SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        }

        /// <summary>True when an edge blocks the line; the open world has none, so the hit is the target.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = default;
            hit.m_Position = targetPosition;
            return false;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) return false;
            if (!IsFinite(sourcePosition) || !IsFinite(targetPosition))
            {
                path.SetInvalid();
                return false;
            }
            path.SetStraight(sourcePosition, targetPosition);
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            return CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
        }

        public static int GetAreaFromName(string areaName)
        {
            return System.Array.IndexOf(s_AreaNames, areaName);
        }

        /// <summary>The open world has no baked triangles.</summary>
        public static NavMeshTriangulation CalculateTriangulation()
        {
            return new NavMeshTriangulation { vertices = new Vector3[0], indices = new int[0] };
        }
    }

    /// <summary>
    /// Walks its transform straight along its path at its speed each frame. It stops when the
    /// remaining path is within stoppingDistance (keeping the path), or at the end (clearing it).
    /// While updatePosition is on, the transform's position is the agent's and outside moves of
    /// the transform are taken up; while updateRotation is on, it turns toward its motion at
    /// angularSpeed.
    /// </summary>
    public sealed class NavMeshAgent : Behaviour
    {
        readonly List<Vector3> m_Corners = new List<Vector3>();
        int m_NextCorner;
        bool m_HasPath;
        Vector3 m_Destination;
        Vector3 m_Velocity;
        Vector3 m_SimulatedPosition;
        bool m_SimulatedPositionSet;
        float m_RemainingDistance;

        public float speed { get; set; } = 3.5f;

        public float angularSpeed { get; set; } = 120f;

        public float acceleration { get; set; } = 8f;

        public float stoppingDistance { get; set; }

        public bool autoBraking { get; set; } = true;

        public bool autoRepath { get; set; } = true;

        public bool autoTraverseOffMeshLink { get; set; } = true;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public float baseOffset { get; set; }

        public int areaMask { get; set; } = NavMesh.AllAreas;

        public int agentTypeID { get; set; }

        public int avoidancePriority { get; set; } = 50;

        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

        public bool updatePosition { get; set; } = true;

        public bool updateRotation { get; set; } = true;

        public bool isStopped { get; set; }

        /// <summary>An enabled agent on an active object is on the open world's mesh.</summary>
        public bool isOnNavMesh => isActiveAndEnabled;

        public bool pathPending => false;

        public bool isPathStale => false;

        public bool hasPath => m_HasPath;

        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;

        public Vector3 destination
        {
            get { return m_HasPath ? m_Destination : Position; }
            set { SetDestination(value); }
        }

        public float remainingDistance => m_HasPath ? PathLengthFrom(Position) : m_RemainingDistance;

        public Vector3 velocity
        {
            get { return m_Velocity; }
            set { m_Velocity = value; }
        }

        /// <summary>The agent's simulated position; setting it moves the transform too while updatePosition is on.</summary>
        public Vector3 nextPosition
        {
            get { return Position; }
            set
            {
                m_SimulatedPosition = value;
                m_SimulatedPositionSet = true;
                if (updatePosition) transform.position = value;
            }
        }

        /// <summary>A copy of the current path; setting it follows the given one.</summary>
        public NavMeshPath path
        {
            get
            {
                NavMeshPath copy = new NavMeshPath();
                if (m_HasPath)
                {
                    copy.m_Corners = m_Corners.ToArray();
                    copy.m_Status = NavMeshPathStatus.PathComplete;
                }
                return copy;
            }
            set { SetPath(value); }
        }

        Vector3 Position
        {
            get
            {
                if (updatePosition || !m_SimulatedPositionSet) return transform.position;
                return m_SimulatedPosition;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !float.IsFinite(target.x) || !float.IsFinite(target.y) || !float.IsFinite(target.z)) return false;
            Follow(new[] { Position, target });
            return true;
        }

        public bool SetPath(NavMeshPath path)
        {
            if (!isOnNavMesh || path == null || path.m_Status == NavMeshPathStatus.PathInvalid || path.m_Corners.Length == 0)
            {
                return false;
            }
            Follow(path.m_Corners);
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            if (!isOnNavMesh) return false;
            return NavMesh.CalculatePath(Position, targetPosition, areaMask, path);
        }

        /// <summary>True when an edge blocks the line; the open world has none.</summary>
        public bool Raycast(Vector3 targetPosition, out NavMeshHit hit)
        {
            hit = default;
            hit.m_Position = targetPosition;
            return false;
        }

        public void ResetPath()
        {
            ClearPath();
            m_RemainingDistance = 0f;
        }

        /// <summary>Moves the agent at once to the position, dropping its path.</summary>
        public bool Warp(Vector3 newPosition)
        {
            if (!isOnNavMesh) return false;
            ClearPath();
            m_RemainingDistance = 0f;
            m_Velocity = Vector3.zero;
            m_SimulatedPosition = newPosition;
            m_SimulatedPositionSet = true;
            transform.position = newPosition;
            return true;
        }

        /// <summary>Moves the agent by the offset now, keeping its path.</summary>
        public void Move(Vector3 offset)
        {
            if (!isOnNavMesh) return;
            nextPosition = Position + offset;
        }

        void Follow(Vector3[] corners)
        {
            m_Corners.Clear();
            m_Corners.AddRange(corners);
            m_Destination = corners[corners.Length - 1];
            m_NextCorner = corners.Length > 1 ? 1 : 0;
            m_HasPath = true;
        }

        void ClearPath()
        {
            m_Corners.Clear();
            m_NextCorner = 0;
            m_HasPath = false;
        }

        float PathLengthFrom(Vector3 position)
        {
            if (!m_HasPath || m_NextCorner >= m_Corners.Count) return 0f;
            float length = Vector3.Distance(position, m_Corners[m_NextCorner]);
            for (int i = m_NextCorner + 1; i < m_Corners.Count; i++) length += Vector3.Distance(m_Corners[i - 1], m_Corners[i]);
            return length;
        }

        internal override void EngineUpdate(float deltaTime)
        {
            Vector3 position = Position;
            if (!m_HasPath || isStopped || deltaTime <= 0f)
            {
                if (!m_HasPath || isStopped) m_Velocity = Vector3.zero;
                return;
            }

            float remaining = PathLengthFrom(position);
            float allowed = Mathf.Max(0f, remaining - stoppingDistance);
            float step = Mathf.Min(Mathf.Max(0f, speed) * deltaTime, allowed);
            Vector3 start = position;
            while (step > 0f && m_NextCorner < m_Corners.Count)
            {
                Vector3 corner = m_Corners[m_NextCorner];
                float toCorner = Vector3.Distance(position, corner);
                if (toCorner <= step)
                {
                    position = corner;
                    step -= toCorner;
                    m_NextCorner++;
                }
                else
                {
                    position = Vector3.MoveTowards(position, corner, step);
                    step = 0f;
                }
            }
            // Passing any corner already reached keeps the next corner ahead.
            while (m_NextCorner < m_Corners.Count - 1 && (m_Corners[m_NextCorner] - position).sqrMagnitude < 1e-8f) m_NextCorner++;

            Vector3 moved = position - start;
            m_Velocity = moved / deltaTime;
            m_SimulatedPosition = position;
            m_SimulatedPositionSet = true;
            if (updatePosition) transform.position = position;

            Vector3 flat = new Vector3(moved.x, 0f, moved.z);
            if (updateRotation && flat.sqrMagnitude > 1e-10f)
            {
                Quaternion target = Quaternion.LookRotation(flat, Vector3.up);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, target, angularSpeed * deltaTime);
            }

            float left = PathLengthFrom(position);
            m_RemainingDistance = left;
            if (left <= 1e-4f)
            {
                // The end is reached: the path is done.
                ClearPath();
                m_RemainingDistance = 0f;
                m_Velocity = Vector3.zero;
            }
            else if (left <= stoppingDistance + 1e-4f)
            {
                // Within stopping distance: the agent holds here, keeping its path.
                m_Velocity = Vector3.zero;
            }
        }
    }
}
