// Stand-in for the Unity engine: Renderer and its kinds, MeshFilter and LODGroup; they hold what is set and draw nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A renderer holds its materials and settings. Its bounds are the world box around its
    /// mesh or sprite (a point at the transform when it has none); it counts as visible while
    /// enabled on an active object and inside the view of a camera that sees its layer.
    /// </summary>
    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_SharedMaterials = new Material[0];
        MaterialPropertyBlock m_Block;
        MaterialPropertyBlock[] m_SlotBlocks;
        Material m_Instance;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public bool forceRenderingOff { get; set; }

        public int sortingOrder { get; set; }

        public int sortingLayerID { get; set; }

        public Material sharedMaterial
        {
            get { return m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null; }
            set
            {
                if (m_SharedMaterials.Length == 0) m_SharedMaterials = new Material[1];
                m_SharedMaterials[0] = value;
            }
        }

        /// <summary>A copy of the array; setting it replaces all slots.</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])m_SharedMaterials.Clone(); }
            set { m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        /// <summary>
        /// The renderer's own copy of its first material, made on first use as Unity does, so
        /// changes to it do not reach other renderers sharing the original.
        /// </summary>
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null) return null;
                if (shared != m_Instance)
                {
                    m_Instance = new Material(shared) { name = shared.name + " (Instance)" };
                    sharedMaterial = m_Instance;
                }
                return m_Instance;
            }
            set { sharedMaterial = value; }
        }

        public Bounds bounds => ComputeWorldBounds();

        public bool isVisible
        {
            get
            {
                // Visibility is worked out on each read from camera frustums and layer masks
                // alone, whereas Unity reports whether the renderer was drawn in the last
                // rendering, with shadow passes and scene view cameras counted.
                if (!m_Enabled || forceRenderingOff || m_Destroyed || gameObject == null || !gameObject.activeInHierarchy) return false;
                Bounds box = bounds;
                int layerBit = 1 << gameObject.layer;
                foreach (Camera camera in Camera.LiveCameras())
                {
                    if ((camera.cullingMask & layerBit) == 0) continue;
                    if (GeometryUtility.TestPlanesAABB(camera.FrustumPlanes(), box)) return true;
                }
                return false;
            }
        }

        public bool HasPropertyBlock()
        {
            if (m_Block != null) return true;
            if (m_SlotBlocks == null) return false;
            foreach (MaterialPropertyBlock block in m_SlotBlocks)
            {
                if (block != null) return true;
            }
            return false;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_Block = Copy(properties);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex < 0) return;
            if (m_SlotBlocks == null || m_SlotBlocks.Length <= materialIndex)
            {
                MaterialPropertyBlock[] grown = new MaterialPropertyBlock[materialIndex + 1];
                if (m_SlotBlocks != null) m_SlotBlocks.CopyTo(grown, 0);
                m_SlotBlocks = grown;
            }
            m_SlotBlocks[materialIndex] = Copy(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) return;
            if (m_Block != null) properties.m_Properties.CopyFrom(m_Block.m_Properties);
            else properties.m_Properties.m_Values.Clear();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) return;
            MaterialPropertyBlock held = m_SlotBlocks != null && materialIndex >= 0 && materialIndex < m_SlotBlocks.Length
                ? m_SlotBlocks[materialIndex]
                : null;
            if (held != null) properties.m_Properties.CopyFrom(held.m_Properties);
            else properties.m_Properties.m_Values.Clear();
        }

        static MaterialPropertyBlock Copy(MaterialPropertyBlock source)
        {
            if (source == null) return null;
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.m_Properties.CopyFrom(source.m_Properties);
            return copy;
        }

        // The world box around a local box, through this renderer's transform.
        internal Bounds LocalToWorld(Bounds local, Transform space)
        {
            Vector3 min = local.min;
            Vector3 max = local.max;
            Bounds result = new Bounds(space.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z);
                result.Encapsulate(space.TransformPoint(corner));
            }
            return result;
        }

        internal virtual Bounds ComputeWorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds ComputeWorldBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return base.ComputeWorldBounds();
            return LocalToWorld(filter.sharedMesh.m_Bounds, transform);
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_Bones = new Transform[0];
        float[] m_BlendShapeWeights = new float[0];

        public Mesh sharedMesh { get; set; }

        public Transform rootBone { get; set; }

        public Bounds localBounds { get; set; }

        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get { return (Transform[])m_Bones.Clone(); }
            set { m_Bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            if (index >= m_BlendShapeWeights.Length) System.Array.Resize(ref m_BlendShapeWeights, index + 1);
            m_BlendShapeWeights[index] = value;
        }

        internal override Bounds ComputeWorldBounds()
        {
            Transform space = rootBone != null ? rootBone : transform;
            Bounds local = localBounds;
            if (local.size == Vector3.zero && sharedMesh != null) local = sharedMesh.m_Bounds;
            return LocalToWorld(local, space);
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        Vector2 m_Size = Vector2.one;

        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        /// <summary>The drawn size; follows the sprite's size until set.</summary>
        public Vector2 size
        {
            get
            {
                if (sprite != null && !m_SizeSet)
                {
                    Vector3 spriteSize = sprite.bounds.size;
                    return new Vector2(spriteSize.x, spriteSize.y);
                }
                return m_Size;
            }
            set
            {
                m_Size = value;
                m_SizeSet = true;
            }
        }

        bool m_SizeSet;

        internal override Bounds ComputeWorldBounds()
        {
            if (sprite == null) return base.ComputeWorldBounds();
            return LocalToWorld(sprite.bounds, transform);
        }
    }

    /// <summary>
    /// Empty body, so no trail is recorded and bounds fall back to the point at the transform,
    /// whereas Unity's TrailRenderer bounds cover the trail.
    /// </summary>
    public sealed class TrailRenderer : Renderer
    {
    }

    /// <summary>
    /// Empty body, so bounds fall back to the point at the transform, whereas Unity's
    /// ParticleSystemRenderer bounds cover its particles.
    /// </summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>A level-of-detail group; the stand-in keeps every level drawn.</summary>
    public sealed class LODGroup : Component
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
