// Stand-in for UnityEngine.Rendering and the Universal Render Pipeline: command buffers and passes are accepted and draw
// nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public enum CullMode
    {
        Off = 0,
        Back = 2,
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
    }

    public enum BlendOp
    {
        Add = 0,
        Max = 4,
    }

    public enum IndexFormat
    {
    }

    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";

        public void Clear() { }
        /// <summary>
        /// The mesh, submesh, material, pass and count are ignored and nothing is recorded, whereas
        /// Unity adds an instanced draw command to the buffer that runs when a render context
        /// executes it.
        /// </summary>
        public void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, int shaderPass, int count) { }
        public void Dispose() { }
    }

    public static class CommandBufferPool
    {
        private static readonly Stack<CommandBuffer> s_Free = new Stack<CommandBuffer>();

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

    public abstract class ScriptableRenderPass
    {
        public virtual void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
        {
        }
    }
}
