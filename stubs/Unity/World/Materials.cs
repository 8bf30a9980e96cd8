// Stand-in for the Unity engine: Shader, Material, MaterialPropertyBlock, textures, Sprite and Mesh, holding what is set.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    /// <summary>A shader is known by name; every name the engine is asked for exists.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_ByName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();

        Shader(string shaderName)
        {
            name = shaderName;
        }

        /// <summary>
        /// Any non-empty name gives a shader here, made once and then reused, whereas Unity returns
        /// null for a name no loaded shader has.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_ByName.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader(name);
                shader.hideFlags = HideFlags.DontSave;
                s_ByName[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            name ??= string.Empty;
            lock (s_PropertyIds)
            {
                if (!s_PropertyIds.TryGetValue(name, out int id))
                {
                    id = s_PropertyIds.Count + 1;
                    s_PropertyIds[name] = id;
                }
                return id;
            }
        }
    }

    /// <summary>Property values keyed by Shader.PropertyToID; shared by materials and property blocks.</summary>
    internal sealed class PropertyValues
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        internal void Set(int id, object value) => m_Values[id] = value;

        internal T Get<T>(int id, T fallback) => m_Values.TryGetValue(id, out object value) && value is T typed ? typed : fallback;

        internal bool Has(int id) => m_Values.ContainsKey(id);

        internal void CopyFrom(PropertyValues other)
        {
            m_Values.Clear();
            foreach (KeyValuePair<int, object> pair in other.m_Values) m_Values[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// A material holds its shader and the properties set on it. A property counts as present
    /// once it has a value (from this material or the one it was copied from).
    /// </summary>
    public class Material : Object
    {
        internal readonly PropertyValues m_Properties = new PropertyValues();

        static readonly int s_Color = Shader.PropertyToID("_Color");

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            m_Properties.CopyFrom(source.m_Properties);
        }

        public Shader shader { get; set; }

        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get { return GetColor(s_Color); }
            set { SetColor(s_Color, value); }
        }

        /// <summary>
        /// True only once a value has been set or copied in, unlike Unity, which answers by whether
        /// the material's shader declares the property.
        /// </summary>
        public bool HasProperty(string name) => m_Properties.Has(Shader.PropertyToID(name));

        public bool HasProperty(int nameID) => m_Properties.Has(nameID);

        public void SetColor(string name, Color value) => m_Properties.Set(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, value);

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        /// <summary>
        /// An unset colour reads as (0, 0, 0, 0) here, where Unity returns the shader's default
        /// value for that property.
        /// </summary>
        public Color GetColor(int nameID) => m_Properties.Get(nameID, new Color(0f, 0f, 0f, 0f));

        public void SetFloat(string name, float value) => m_Properties.Set(Shader.PropertyToID(name), value);

        /// <summary>
        /// An unset float reads as 0 here, where Unity returns the shader's default value.
        /// </summary>
        public float GetFloat(string name) => m_Properties.Get(Shader.PropertyToID(name), 0f);

        public void SetTexture(string name, Texture value) => m_Properties.Set(Shader.PropertyToID(name), value);

        public Texture GetTexture(string name) => m_Properties.Get<Texture>(Shader.PropertyToID(name), null);

        public void SetTextureOffset(string name, Vector2 value) => m_Properties.Set(Shader.PropertyToID(name + "_ST.offset"), value);

        public Vector2 GetTextureOffset(string name) => m_Properties.Get(Shader.PropertyToID(name + "_ST.offset"), Vector2.zero);

        public void SetTextureScale(string name, Vector2 value) => m_Properties.Set(Shader.PropertyToID(name + "_ST.scale"), value);

        public Vector2 GetTextureScale(string name) => m_Properties.Get(Shader.PropertyToID(name + "_ST.scale"), Vector2.one);
    }

    /// <summary>Per-renderer property overrides, held.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyValues m_Properties = new PropertyValues();

        public bool isEmpty => m_Properties.m_Values.Count == 0;

        public void SetColor(string name, Color value) => m_Properties.Set(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, value);

        public void SetFloat(string name, float value) => m_Properties.Set(Shader.PropertyToID(name), value);

        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
    }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        public int width => m_Width;

        public int height => m_Height;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>A texture whose pixels are kept in memory.</summary>
    public sealed class Texture2D : Texture
    {
        static Texture2D s_White;

        Color[] m_Pixels;

        /// <summary>
        /// The format and mip flag are ignored and only the size and a pixel array are kept, unlike
        /// Unity, which allocates in that format with mipmaps as asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color[Mathf.Max(0, width * height)];
        }

        /// <summary>A 4x4 white texture, as Unity's built-in one.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Color[] pixels = new Color[16];
                    for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
                    s_White.SetPixels(pixels);
                    s_White.hideFlags = HideFlags.HideAndDontSave;
                }
                return s_White;
            }
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) return;
            m_Pixels = (Color[])colors.Clone();
        }

        /// <summary>
        /// Only drops the pixels when makeNoLongerReadable is set and ignores updateMipmaps; Unity
        /// also uploads the pixels to the GPU here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) m_Pixels = null;
        }
    }

    public class RenderTexture : Texture
    {
        bool m_Created;

        public RenderTexture(int width, int height, int depth)
        {
            m_Width = width;
            m_Height = height;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth)
        {
        }

        public int antiAliasing { get; set; } = 1;

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; } = true;

        /// <summary>
        /// Only flags the texture as created and always reports success, whereas Unity allocates
        /// GPU memory and can return false.
        /// </summary>
        public bool Create()
        {
            m_Created = true;
            return true;
        }

        public void Release()
        {
            m_Created = false;
        }
    }

    /// <summary>A rectangle of a texture shown in the world or UI.</summary>
    public sealed class Sprite : Object
    {
        Texture2D m_Texture;
        Rect m_Rect;
        Vector2 m_Pivot;
        float m_PixelsPerUnit = 100f;

        Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            Sprite sprite = new Sprite();
            sprite.m_Texture = texture;
            sprite.m_Rect = rect;
            sprite.m_Pivot = pivot;
            sprite.m_PixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
            return sprite;
        }

        public Rect rect => m_Rect;

        /// <summary>The local-space box of the sprite: its size in units, placed by the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 size = new Vector3(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit, 0.2f);
                Vector3 center = new Vector3((0.5f - m_Pivot.x) * size.x, (0.5f - m_Pivot.y) * size.y, 0f);
                return new Bounds(center, size);
            }
        }
    }

    /// <summary>Vertex data held as set; bounds follow the vertices once recalculated.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Color[] m_Colors = new Color[0];
        int[] m_Triangles = new int[0];
        internal Bounds m_Bounds;

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set
            {
                m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_Normals.Clone(); }
            set { m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public int[] triangles
        {
            get { return (int[])m_Triangles.Clone(); }
            set { m_Triangles = value != null ? (int[])value.Clone() : new int[0]; }
        }

        public int subMeshCount => 1;

        public void SetVertices(List<Vector3> inVertices)
        {
            m_Vertices = inVertices != null ? inVertices.ToArray() : new Vector3[0];
        }

        public void SetColors(List<Color> inColors)
        {
            m_Colors = inColors != null ? inColors.ToArray() : new Color[0];
        }

        /// <summary>
        /// The submesh argument is ignored and the one triangle list is replaced, unlike Unity,
        /// which sets the triangles of the given submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            m_Triangles = triangles != null ? triangles.ToArray() : new int[0];
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Colors = new Color[0];
            m_Triangles = new int[0];
        }

        /// <summary>
        /// Empty here; in Unity this is a hint for frequent buffer updates and does not change the
        /// mesh data either.
        /// </summary>
        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            Bounds result = new Bounds(m_Vertices[0], Vector3.zero);
            for (int i = 1; i < m_Vertices.Length; i++) result.Encapsulate(m_Vertices[i]);
            m_Bounds = result;
        }
    }
}
