// Stand-in for the Unity engine: renderers, cameras, lights and animators; their settings are kept, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && (object)gameObject != null && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1u;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool forceRenderingOff { get; set; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone();
        }

        /// <summary>Like Unity, the first read makes the renderer's own copy of its material.</summary>
        public Material material
        {
            get
            {
                Material m = sharedMaterial;
                if ((object)m != null && !m_Instanced[0])
                {
                    m = new Material(m) { name = m.name + " (Instance)" };
                    sharedMaterial = m;
                    m_Instanced[0] = true;
                }
                return m;
            }
            set
            {
                sharedMaterial = value;
                m_Instanced[0] = true;
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++)
                {
                    if ((object)m_Materials[i] != null)
                    {
                        m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                    }
                }
                m_Instanced[0] = true;
                return (Material[])m_Materials.Clone();
            }
            set => sharedMaterials = value;
        }

        private readonly bool[] m_Instanced = new bool[1];

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        private MaterialPropertyBlock m_Block;

        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_Block = properties; }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { }

        internal override void CopyNativeStateFrom(Object original)
        {
            if (original is Renderer r)
            {
                m_Materials = (Material[])r.m_Materials.Clone();
                enabled = r.enabled;
                shadowCastingMode = r.shadowCastingMode;
                receiveShadows = r.receiveShadows;
                renderingLayerMask = r.renderingLayerMask;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                if ((object)f == null || (object)f.sharedMesh == null)
                {
                    return base.bounds;
                }
                Bounds local = f.sharedMesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                {
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }

        internal override void CopyNativeStateFrom(Object original)
        {
            base.CopyNativeStateFrom(original);
            if (original is SkinnedMeshRenderer s)
            {
                sharedMesh = s.sharedMesh;
                bones = (Transform[])s.bones.Clone();
                rootBone = s.rootBone;
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;
        private bool m_Owned;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                m_Owned = false;
            }
        }

        /// <summary>Like Unity, the first read makes the filter's own copy of its mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if ((object)m_Mesh != null && !m_Owned)
                {
                    m_Mesh = Instantiate(m_Mesh);
                    m_Owned = true;
                }
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                m_Owned = true;
            }
        }

        internal override void CopyNativeStateFrom(Object original)
        {
            if (original is MeshFilter f)
            {
                m_Mesh = f.m_Mesh;
            }
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = Array.Empty<Vector3>();

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, value);
        }

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) => m_Positions = (Vector3[])positions.Clone();
    }

    public enum CameraType
    {
        Game = 1,
        SceneView = 2,
        Preview = 4,
        VR = 8,
        Reflection = 16,
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; }

        public int pixelWidth => (object)targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => (object)targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        /// <summary>The enabled camera tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Object o in Snapshot())
                {
                    if (o is Camera c && c.isActiveAndEnabled)
                    {
                        if (c.CompareTag("MainCamera"))
                        {
                            return c;
                        }
                        if ((object)first == null)
                        {
                            first = c;
                        }
                    }
                }
                return first;
            }
        }

        public static Camera current => main;

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Object o in Snapshot())
                {
                    if (o is Camera c && c.isActiveAndEnabled)
                    {
                        list.Add(c);
                    }
                }
                return list.ToArray();
            }
        }

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                // Camera space looks down -Z, as in Unity.
                Matrix4x4 flip = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
                return flip * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get => orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Math.Abs(clip.w) < 1e-12f ? 1e-12f : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Matrix4x4 inv = (projectionMatrix * worldToCameraMatrix).inverse;
            // The depth is a distance in front of the camera; view space looks down -Z.
            Vector4 clipOfDepth = projectionMatrix * new Vector4(0f, 0f, -position.z, 1f);
            float zNdc = clipOfDepth.z / clipOfDepth.w;
            return inv.MultiplyPoint(new Vector3(position.x * 2f - 1f, position.y * 2f - 1f, zNdc));
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
            => ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));

        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);

        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane + 1f));
            return new Ray(near, far - near);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, 0f));

        public void Render() { }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
        public uint renderingLayerMask { get; set; } = 1u;
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2,
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        AnimatePhysics = 1,
        UnscaledTime = 2,
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> m_Parameters = new Dictionary<string, object>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public Avatar avatar { get; set; }

        public void SetTrigger(string name) => m_Parameters[name] = true;
        public void ResetTrigger(string name) => m_Parameters.Remove(name);
        public void SetBool(string name, bool value) => m_Parameters[name] = value;
        public bool GetBool(string name) => m_Parameters.TryGetValue(name, out object v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_Parameters[name] = value;
        public float GetFloat(string name) => m_Parameters.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => m_Parameters[name] = value;
        public int GetInteger(string name) => m_Parameters.TryGetValue(name, out object v) && v is int i ? i : 0;
        public void Play(string stateName) { }
        public void Play(string stateName, int layer, float normalizedTime) { }
        public void Rebind() { }
        public void Update(float deltaTime) { }

        internal override void CopyNativeStateFrom(Object original)
        {
            base.CopyNativeStateFrom(original);
            if (original is Animator a)
            {
                runtimeAnimatorController = a.runtimeAnimatorController;
                cullingMode = a.cullingMode;
                speed = a.speed;
            }
        }
    }

    public class Avatar : Object
    {
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count) { }
        public static void Blit(Texture source, RenderTexture dest) { }
    }
}
