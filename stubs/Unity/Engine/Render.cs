// Stand-in for the Unity engine: renderers, cameras and animators; their settings are kept, nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1u;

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

        /// <summary>
        /// In this stub, a SkinnedMeshRenderer, or a MeshRenderer with no MeshFilter or mesh,
        /// reports a zero-size box at its position. Unity's SkinnedMeshRenderer reports the
        /// world-space box around its mesh.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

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

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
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

    public enum CameraType
    {
        Game = 1,
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderTexture targetTexture { get; set; }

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
                // When no enabled camera carries the MainCamera tag, this stub returns the first
                // enabled camera; Unity's Camera.main returns null in that case.
                return first;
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
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;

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
}
