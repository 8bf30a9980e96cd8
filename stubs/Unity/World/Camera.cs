// Stand-in for the Unity engine: Camera with its settings and a simple projection, GeometryUtility and CullingGroup.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    /// <summary>
    /// A camera holds its settings and draws nothing. Projections follow Unity's conventions:
    /// the camera looks along its transform's forward, screen pixels run from the bottom-left, and
    /// the pixel size is the target texture's or the Screen's.
    /// </summary>
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPostRender;

        // Every camera made, for Camera.main and the render pass; destroyed ones are pruned.
        static readonly List<Camera> s_All = new List<Camera>();

        float m_Aspect = -1f;

        public Camera()
        {
            s_All.Add(this);
        }

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in LiveCameras())
                {
                    if (camera.CompareTag("MainCamera")) return camera;
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public float depth { get; set; }

        public int cullingMask { get; set; } = -1;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);

        public RenderTexture targetTexture { get; set; }

        public bool useOcclusionCulling { get; set; } = true;

        public bool allowHDR { get; set; } = true;

        public bool allowMSAA { get; set; } = true;

        public bool allowDynamicResolution { get; set; }

        /// <summary>Width over height: set by the caller, or taken from the pixel size.</summary>
        public float aspect
        {
            get
            {
                if (m_Aspect > 0f) return m_Aspect;
                return PixelWidth / Mathf.Max(1f, PixelHeight);
            }
            set { m_Aspect = value; }
        }

        float PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

        float PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // Camera space: x right, y up, z forward along the view.
        Vector3 ToViewport(Vector3 worldPosition)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (worldPosition - t.position);
            float halfHeight;
            float halfWidth;
            if (orthographic)
            {
                halfHeight = orthographicSize;
                halfWidth = halfHeight * aspect;
                return new Vector3(0.5f + local.x / (2f * halfWidth), 0.5f + local.y / (2f * halfHeight), local.z);
            }
            float depthAlong = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * depthAlong;
            halfWidth = halfHeight * aspect;
            return new Vector3(0.5f + local.x / (2f * halfWidth), 0.5f + local.y / (2f * halfHeight), local.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            return ToViewport(position);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = ToViewport(position);
            return new Vector3(viewport.x * PixelWidth, viewport.y * PixelHeight, viewport.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            Transform t = transform;
            float x = (position.x - 0.5f) * 2f;
            float y = (position.y - 0.5f) * 2f;
            if (orthographic)
            {
                Vector3 offset = new Vector3(x * orthographicSize * aspect, y * orthographicSize, nearClipPlane);
                return new Ray(t.position + t.rotation * offset, t.forward);
            }
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 direction = new Vector3(x * tanHalf * aspect, y * tanHalf, 1f);
            Vector3 worldDirection = (t.rotation * direction).normalized;
            return new Ray(t.position + worldDirection * nearClipPlane, worldDirection);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            return ViewportPointToRay(new Vector3(pos.x / Mathf.Max(1f, PixelWidth), pos.y / Mathf.Max(1f, PixelHeight), pos.z));
        }

        // The six planes of the view volume, pointing inwards: left, right, bottom, top, near, far.
        internal Plane[] FrustumPlanes()
        {
            Transform t = transform;
            Vector3 position = t.position;
            Vector3 forward = t.forward;
            Vector3 right = t.right;
            Vector3 up = t.up;
            Plane[] planes = new Plane[6];
            if (orthographic)
            {
                float halfHeight = orthographicSize;
                float halfWidth = halfHeight * aspect;
                planes[0] = new Plane(right, position - right * halfWidth);
                planes[1] = new Plane(-right, position + right * halfWidth);
                planes[2] = new Plane(up, position - up * halfHeight);
                planes[3] = new Plane(-up, position + up * halfHeight);
            }
            else
            {
                float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                float tanHalfWidth = tanHalf * aspect;
                Vector3 leftEdge = (forward - right * tanHalfWidth).normalized;
                Vector3 rightEdge = (forward + right * tanHalfWidth).normalized;
                Vector3 bottomEdge = (forward - up * tanHalf).normalized;
                Vector3 topEdge = (forward + up * tanHalf).normalized;
                planes[0] = new Plane(Vector3.Cross(leftEdge, up).normalized * -1f, position);
                planes[1] = new Plane(Vector3.Cross(up, rightEdge).normalized * -1f, position);
                planes[2] = new Plane(Vector3.Cross(right, bottomEdge).normalized * -1f, position);
                planes[3] = new Plane(Vector3.Cross(topEdge, right).normalized * -1f, position);
            }
            planes[4] = new Plane(forward, position + forward * nearClipPlane);
            planes[5] = new Plane(-forward, position + forward * farClipPlane);
            return planes;
        }

        internal static List<Camera> LiveCameras()
        {
            List<Camera> live = new List<Camera>();
            for (int i = s_All.Count - 1; i >= 0; i--)
            {
                Camera camera = s_All[i];
                if (camera.m_Destroyed || camera.gameObject == null)
                {
                    s_All.RemoveAt(i);
                    continue;
                }
                if (camera.isActiveAndEnabled) live.Add(camera);
            }
            live.Reverse();
            live.Sort((a, b) => a.depth.CompareTo(b.depth));
            return live;
        }

        /// <summary>
        /// The player loop's render step, once a frame after LateUpdate (not in batch mode): each
        /// enabled camera on an active object, by depth, raises RenderPipelineManager's
        /// beginCameraRendering and endCameraRendering, as the project's scriptable pipeline does.
        /// Nothing is drawn.
        /// </summary>
        internal static void RenderCameras()
        {
            if (Application.isBatchMode) return;
            ScriptableRenderContext context = default;
            foreach (Camera camera in LiveCameras())
            {
                if (!camera.isActiveAndEnabled) continue;
                RenderPipelineManager.RaiseBeginCameraRendering(context, camera);
                if (!camera.isActiveAndEnabled) continue;
                RenderPipelineManager.RaiseEndCameraRendering(context, camera);
            }
        }
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            return camera.FrustumPlanes();
        }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            if (planes == null || planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            Plane[] computed = camera.FrustumPlanes();
            Array.Copy(computed, planes, 6);
        }

        /// <summary>False when the box lies wholly behind any one plane.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                float reach = extents.x * Mathf.Abs(n.x) + extents.y * Mathf.Abs(n.y) + extents.z * Mathf.Abs(n.z);
                if (Vector3.Dot(n, center) + plane.distance + reach < 0f) return false;
            }
            return true;
        }
    }

    public struct BoundingSphere
    {
        public Vector3 position;
        public float radius;

        public BoundingSphere(Vector3 pos, float rad)
        {
            position = pos;
            radius = rad;
        }
    }

    public struct CullingGroupEvent
    {
        internal int m_Index;
        internal bool m_IsVisible;
        internal int m_CurrentDistance;

        public int index => m_Index;

        public bool isVisible => m_IsVisible;

        public int currentDistance => m_CurrentDistance;
    }

    /// <summary>Holds its spheres and settings; nothing is drawn, so no state change is reported.</summary>
    public class CullingGroup : IDisposable
    {
        public delegate void StateChanged(CullingGroupEvent sphere);

        BoundingSphere[] m_Spheres;
        int m_Count;
        float[] m_Distances;
        Transform m_Reference;

        public StateChanged onStateChanged { get; set; }

        /// <summary>
        /// The camera, spheres, count, distances and reference point are only stored and never
        /// tested, while Unity checks the spheres each frame against this camera's view and the
        /// distance bands.
        /// </summary>
        public Camera targetCamera { get; set; }

        public void SetBoundingSpheres(BoundingSphere[] array)
        {
            m_Spheres = array;
        }

        public void SetBoundingSphereCount(int count)
        {
            m_Count = count;
        }

        public void SetBoundingDistances(float[] distances)
        {
            m_Distances = distances;
        }

        public void SetDistanceReferencePoint(Transform transform)
        {
            m_Reference = transform;
        }

        public void Dispose()
        {
            m_Spheres = null;
            m_Distances = null;
            m_Reference = null;
            onStateChanged = null;
            targetCamera = null;
        }
    }
}
