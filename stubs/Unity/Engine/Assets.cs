// Stand-in for the Unity engine: textures, sprites, materials, shaders, meshes, fonts and clips; data is kept, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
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

        /// <summary>
        /// The mipChain argument is ignored in this stub, so the texture has no mip levels, whereas
        /// Unity builds a mip chain for the texture when the argument is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            m_Pixels = new Color[width * height];
        }

        public TextureFormat format { get; private set; }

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

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height)
            {
                return;
            }
            m_Pixels[y * m_Width + x] = color;
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[m_Pixels.Length];
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                result[i] = m_Pixels[i];
            }
            return result;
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
        /// <summary>
        /// No Apply overload in this stub uploads anything, and the pixels stay readable even when
        /// makeNoLongerReadable is true; Unity copies the pixels to the GPU and, with that flag
        /// set, frees the CPU copy so later pixel reads fail.
        /// </summary>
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
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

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
        /// <summary>
        /// This stub returns -1 until a queue is set, whereas Unity's getter reports the shader's
        /// own render queue when none has been set on the material.
        /// </summary>
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public bool HasProperty(int nameID)
        {
            string n = Shader.IdToName(nameID);
            // A value set on the material also counts as a property in this stub, unlike Unity,
            // whose HasProperty looks only at the material's shader.
            return m_Values.ContainsKey(nameID) || ((object)shader != null && n != null && shader.FindPropertyIndex(n) >= 0);
        }
        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetBuffer(string name, ComputeBuffer value) => m_Values[Shader.PropertyToID(name)] = value;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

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

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_BindPoses.Clone();
            set => m_BindPoses = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone();
        }
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        /// <summary>
        /// This stub keeps only channel 0 and silently drops UVs given for any other channel,
        /// unlike Unity, which stores UVs for channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) m_UV = new List<Vector2>(uvs); }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // An index past the last submesh grows the submesh count in this stub, whereas Unity
            // reports an error and does not grow the mesh.
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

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
        /// <summary>
        /// Nothing is uploaded in this stub and the mesh data stays readable; in Unity,
        /// markNoLongerReadable frees the CPU copy of the mesh data after the upload.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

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
        /// <summary>The stand-in's machine has no fonts of its own.</summary>
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();
    }

    public class Motion : Object
    {
    }

    public sealed class AnimationClip : Motion
    {
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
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
        public void SetData<T>(Unity.Collections.NativeArray<T> data, int nativeBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
        {
            if (!(m_Data is T[] dst) || dst.Length < this.count)
            {
                dst = new T[this.count];
                m_Data = dst;
            }
            for (int i = 0; i < count; i++) dst[computeBufferStartIndex + i] = data[nativeBufferStartIndex + i];
        }

        /// <summary>
        /// Release frees nothing in this stub and the buffer keeps its data, while in Unity it
        /// frees the GPU memory and the buffer can no longer be used.
        /// </summary>
        public void Release() { }
        public void Dispose() => Release();
    }
}
