// Stand-in for UnityEngine.Rendering and the Universal Render Pipeline: command buffers and passes are accepted and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2,
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10,
    }

    public enum BlendOp
    {
        Add = 0,
        Subtract = 1,
        ReverseSubtract = 2,
        Min = 3,
        Max = 4,
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8,
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";

        public void Clear() { }
        public void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, int shaderPass, int count) { }
        public void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, int shaderPass, int count, MaterialPropertyBlock properties) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
        public void SetGlobalFloat(int nameID, float value) { }
        public void SetGlobalVector(int nameID, Vector4 value) { }
        public void Release() { }
        public void Dispose() { }
    }

    public static class CommandBufferPool
    {
        private static readonly Stack<CommandBuffer> s_Free = new Stack<CommandBuffer>();

        public static CommandBuffer Get() => Get("");

        public static CommandBuffer Get(string name)
        {
            CommandBuffer cmd = s_Free.Count > 0 ? s_Free.Pop() : new CommandBuffer();
            cmd.name = name;
            return cmd;
        }

        public static void Release(CommandBuffer buffer)
        {
            buffer.Clear();
            s_Free.Push(buffer);
        }
    }

    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
        public void Submit() { }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>Stand-in only: raises beginCameraRendering then endCameraRendering for a camera, as a rendered frame would.</summary>
        public static void RenderCamera(Camera camera)
        {
            beginCameraRendering?.Invoke(default, camera);
            endCameraRendering?.Invoke(default, camera);
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public struct CameraData
    {
        public Camera camera;
    }

    public struct RenderingData
    {
        public CameraData cameraData;
    }

    public enum RenderPassEvent
    {
        BeforeRendering = 0,
        BeforeRenderingOpaques = 250,
        AfterRenderingOpaques = 300,
        BeforeRenderingTransparents = 450,
        AfterRenderingTransparents = 500,
        AfterRendering = 1000,
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }

        public virtual void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
        {
        }
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public abstract void Create();
    }
}
