// Stand-in for the Unity engine: textures, sprites, materials, shaders, meshes, fonts and clips; data is kept, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGBAFloat = 20,
        RGBAHalf = 17,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        public virtual int width
        {
            get => m_Width;
            set => m_Width = value;
        }

        public virtual int height
        {
            get => m_Height;
            set => m_Height = value;
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        internal override void CopyNativeStateFrom(Object original)
        {
            if (original is Texture t)
            {
                m_Width = t.m_Width;
                m_Height = t.m_Height;
                filterMode = t.filterMode;
                wrapMode = t.wrapMode;
            }
        }
    }

    /// <summary>A texture that keeps its pixels (rows bottom to top, as in Unity).</summary>
    public sealed class Texture2D : Texture
    {
        private Color[] m_Pixels = Array.Empty<Color>();

        private Texture2D()
        {
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            m_Pixels = new Color[width * height];
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain)
        {
        }

        public TextureFormat format { get; private set; }
        public bool isReadable => true;

        public bool Reinitialize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color[width * height];
            return true;
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format;
            return Reinitialize(width, height);
        }

        private int Index(int x, int y)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Clamp:
                    x = Mathf.Clamp(x, 0, m_Width - 1);
                    y = Mathf.Clamp(y, 0, m_Height - 1);
                    break;
                default:
                    x = ((x % m_Width) + m_Width) % m_Width;
                    y = ((y % m_Height) + m_Height) % m_Height;
                    break;
            }
            return y * m_Width + x;
        }

        public Color GetPixel(int x, int y) => m_Width == 0 || m_Height == 0 ? default : m_Pixels[Index(x, y)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height)
            {
                return;
            }
            m_Pixels[y * m_Width + x] = color;
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color b = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.LerpUnclamped(a, b, ty);
        }

        public Color[] GetPixels() => (Color[])m_Pixels.Clone();

        public Color32[] GetPixels32()
        {
            var result = new Color32[m_Pixels.Length];
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                result[i] = m_Pixels[i];
            }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < colors.Length; i++)
            {
                m_Pixels[i] = colors[i];
            }
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        internal override void CopyNativeStateFrom(Object original)
        {
            base.CopyNativeStateFrom(original);
            if (original is Texture2D t)
            {
                format = t.format;
                m_Pixels = (Color[])t.m_Pixels.Clone();
            }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            m_Width = width;
            m_Height = height;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
                                           new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        /// <summary><paramref name="pivot"/> is given as a fraction of the rectangle; the sprite keeps it in pixels, like Unity.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
            };
        }

        internal override void CopyNativeStateFrom(Object original)
        {
            if (original is Sprite s)
            {
                texture = s.texture;
                rect = s.rect;
                pivot = s.pivot;
                pixelsPerUnit = s.pixelsPerUnit;
            }
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();
        private static readonly List<string> s_PropertyNames = new List<string>();
        private static readonly Dictionary<string, Shader> s_ByName = new Dictionary<string, Shader>();

        private readonly List<(string name, ShaderPropertyType type)> m_Properties = new List<(string, ShaderPropertyType)>();

        private Shader()
        {
        }

        /// <summary>Stand-in only: makes (or returns) the named shader and declares properties on it, as its source would.</summary>
        public static Shader Declare(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            lock (s_ByName)
            {
                if (!s_ByName.TryGetValue(name, out Shader s) || s == null)
                {
                    s = new Shader { name = name };
                    s_ByName[name] = s;
                }
                foreach (var p in properties)
                {
                    if (s.FindPropertyIndex(p.name) < 0)
                    {
                        s.m_Properties.Add(p);
                    }
                }
                return s;
            }
        }

        /// <summary>Returns the named shader; like the engine, it knows every shader a build carries, so an unknown name is made empty.</summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : Declare(name);

        public static int PropertyToID(string name)
        {
            lock (s_PropertyIds)
            {
                if (!s_PropertyIds.TryGetValue(name, out int id))
                {
                    id = s_PropertyNames.Count + 1;
                    s_PropertyIds[name] = id;
                    s_PropertyNames.Add(name);
                }
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_PropertyIds)
            {
                return id >= 1 && id <= s_PropertyNames.Count ? s_PropertyNames[id - 1] : null;
            }
        }

        public int GetPropertyCount() => m_Properties.Count;
        public string GetPropertyName(int propertyIndex) => m_Properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_Properties[propertyIndex].type;
        public int GetPropertyNameId(int propertyIndex) => PropertyToID(m_Properties[propertyIndex].name);

        public int FindPropertyIndex(string propertyName)
        {
            for (int i = 0; i < m_Properties.Count; i++)
            {
                if (m_Properties[i].name == propertyName)
                {
                    return i;
                }
            }
            return -1;
        }

        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalFloat(int nameID, float value) { }
        public static void SetGlobalVector(int nameID, Vector4 value) { }
        public static void SetGlobalColor(int nameID, Color value) { }
    }

    /// <summary>A material keeps the values set on it, keyed by property id, and its keywords.</summary>
    public class Material : Object
    {
        private Dictionary<int, object> m_Values = new Dictionary<int, object>();
        private HashSet<string> m_Keywords = new HashSet<string>();

        private Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            CopyNativeStateFrom(source);
            name = source.name;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public string[] shaderKeywords
        {
            get => new List<string>(m_Keywords).ToArray();
            set => m_Keywords = new HashSet<string>(value ?? Array.Empty<string>());
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public bool HasProperty(int nameID)
        {
            string n = Shader.IdToName(nameID);
            return m_Values.ContainsKey(nameID) || ((object)shader != null && n != null && shader.FindPropertyIndex(n) >= 0);
        }

        private T Get<T>(int id, T fallback) => m_Values.TryGetValue(id, out object v) && v is T t ? t : fallback;

        public void SetFloat(string name, float value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), default(Color));
        public Color GetColor(int nameID) => Get(nameID, default(Color));
        public void SetVector(string name, Vector4 value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_Values[nameID] = value;
        public Vector4 GetVector(string name) => Get(Shader.PropertyToID(name), default(Vector4));
        public Vector4 GetVector(int nameID) => Get(nameID, default(Vector4));
        public void SetTexture(string name, Texture value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_Values[nameID] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);
        public void SetBuffer(string name, ComputeBuffer value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetBuffer(int nameID, ComputeBuffer value) => m_Values[nameID] = value;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Values = new Dictionary<int, object>(mat.m_Values);
            m_Keywords = new HashSet<string>(mat.m_Keywords);
        }

        internal override void CopyNativeStateFrom(Object original)
        {
            if (original is Material m)
            {
                shader = m.shader;
                renderQueue = m.renderQueue;
                enableInstancing = m.enableInstancing;
                m_Values = new Dictionary<int, object>(m.m_Values);
                m_Keywords = new HashSet<string>(m.m_Keywords);
            }
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public void SetFloat(string name, float value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_Values[nameID] = value;
        public void Clear() => m_Values.Clear();
    }

    /// <summary>A mesh keeps its vertex data and works out its bounds.</summary>
    public sealed class Mesh : Object
    {
        private List<Vector3> m_Vertices = new List<Vector3>();
        private List<Vector3> m_Normals = new List<Vector3>();
        private List<Vector2> m_UV = new List<Vector2>();
        private List<Color> m_Colors = new List<Color>();
        private List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        private Matrix4x4[] m_BindPoses = Array.Empty<Matrix4x4>();
        private BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();

        public Mesh()
        {
        }

        public IndexFormat indexFormat { get; set; }

        public int vertexCount => m_Vertices.Count;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
                while (m_SubMeshes.Count > value && m_SubMeshes.Count > 1) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
            }
        }

        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => m_Vertices.ToArray();
            set { m_Vertices = new List<Vector3>(value ?? Array.Empty<Vector3>()); RecalculateBounds(); }
        }

        public Vector3[] normals
        {
            get => m_Normals.ToArray();
            set => m_Normals = new List<Vector3>(value ?? Array.Empty<Vector3>());
        }

        public Vector2[] uv
        {
            get => m_UV.ToArray();
            set => m_UV = new List<Vector2>(value ?? Array.Empty<Vector2>());
        }

        public Color[] colors
        {
            get => m_Colors.ToArray();
            set => m_Colors = new List<Color>(value ?? Array.Empty<Color>());
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() };
            }
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_BindPoses.Clone();
            set => m_BindPoses = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone();
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])m_BoneWeights.Clone();
            set => m_BoneWeights = (BoneWeight[])(value ?? Array.Empty<BoneWeight>()).Clone();
        }

        public void SetVertices(List<Vector3> inVertices) { m_Vertices = new List<Vector3>(inVertices); RecalculateBounds(); }
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => m_Normals = new List<Vector3>(inNormals);
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_UV = new List<Vector2>(uvs); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) m_UV = new List<Vector2>(uvs); }
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); if (channel == 0) uvs.AddRange(m_UV); }
        public void SetColors(List<Color> inColors) => m_Colors = new List<Color>(inColors);
        public void SetColors(Color[] inColors) => colors = inColors;

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);

        public void RecalculateBounds()
        {
            if (m_Vertices.Count == 0)
            {
                bounds = default;
                return;
            }
            Vector3 mn = m_Vertices[0], mx = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                mn = Vector3.Min(mn, v);
                mx = Vector3.Max(mx, v);
            }
            var b = new Bounds();
            b.SetMinMax(mn, mx);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Count];
            foreach (int[] tris in m_SubMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_Vertices[tris[i]], b = m_Vertices[tris[i + 1]], c = m_Vertices[tris[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = new List<Vector3>(n);
        }

        public void RecalculateTangents() { }
        public void Optimize() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void MarkDynamic() { }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices.Clear();
            m_Normals.Clear();
            m_UV.Clear();
            m_Colors.Clear();
            m_SubMeshes = new List<int[]> { Array.Empty<int>() };
            bounds = default;
        }

        internal override void CopyNativeStateFrom(Object original)
        {
            if (original is Mesh m)
            {
                m_Vertices = new List<Vector3>(m.m_Vertices);
                m_Normals = new List<Vector3>(m.m_Normals);
                m_UV = new List<Vector2>(m.m_UV);
                m_Colors = new List<Color>(m.m_Colors);
                m_SubMeshes = new List<int[]>(m.m_SubMeshes);
                m_BindPoses = (Matrix4x4[])m.m_BindPoses.Clone();
                m_BoneWeights = (BoneWeight[])m.m_BoneWeights.Clone();
                bounds = m.bounds;
                indexFormat = m.indexFormat;
            }
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
    }

    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public int fontSize { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size };
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();
    }

    public class Motion : Object
    {
    }

    public sealed class AnimationClip : Motion
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isLooping { get; set; }

        public void SampleAnimation(GameObject go, float time) { }
    }

    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8,
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    /// <summary>A GPU buffer: the stand-in keeps the data handed to it.</summary>
    public sealed class ComputeBuffer : IDisposable
    {
        private Array m_Data;

        public ComputeBuffer(int count, int stride)
        {
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }
        public bool IsValid() => !m_Released;
        private bool m_Released;

        public void SetData(Array data) => m_Data = (Array)data.Clone();
        public void SetData<T>(List<T> data) where T : struct => m_Data = data.ToArray();
        public void SetData<T>(Unity.Collections.NativeArray<T> data) where T : struct => m_Data = data.ToArray();
        public void SetData<T>(Unity.Collections.NativeArray<T> data, int nativeBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
        {
            T[] src = data.ToArray();
            if (!(m_Data is T[] dst) || dst.Length < this.count)
            {
                dst = new T[this.count];
                m_Data = dst;
            }
            Array.Copy(src, nativeBufferStartIndex, dst, computeBufferStartIndex, count);
        }

        public void GetData(Array data)
        {
            if (m_Data != null) Array.Copy(m_Data, data, Math.Min(m_Data.Length, data.Length));
        }

        public void Release() { m_Released = true; }
        public void Dispose() => Release();
    }
}
