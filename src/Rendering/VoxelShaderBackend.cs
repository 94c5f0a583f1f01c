using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Material = UnityEngine.Material;

namespace UnholyRites.Rendering;

/// <summary>
/// The custom procedural renderer: one mesh, one material, one instanced draw per slot.
/// </summary>
/// <remarks>
/// Each slot has its own material, so several draws in a frame can each keep their own look.
/// </remarks>
internal sealed class VoxelShaderBackend : ISpellVoxelBackend, System.IDisposable
{
    /// <summary>Must match the instance buffer's name in the shader.</summary>
    private const string InstanceBufferProperty = "_VoxelInstances";

    /// <summary>
    /// The shader's billboard branch, enabled for <c>VoxelShape.Billboard</c>.
    /// </summary>
    private const string BillboardKeyword = "_VOXEL_BILLBOARD";

    private ComputeBuffer _buffer;
    private Material _template;
    private VoxelBackendState _state = VoxelBackendState.Pending;
    /// <summary>
    /// One material per slot, kept for the backend's lifetime.
    /// </summary>
    /// <remarks>
    /// Each draw is recorded into its own command buffer and runs later, so a single shared material
    /// would show every draw with the last one's settings.
    /// </remarks>
    private readonly System.Collections.Generic.List<Slot> _slots = new();

    public string Name => VoxelBackends.Custom;
    public VoxelBackendState State => _state;

    public VoxelBackendState Prepare(int capacity)
    {
        // Only the first call does any work, and capacity is fixed then. A later call with a
        // larger capacity returns Ready on the old buffer, so the probe rebuilds the backend when
        // it needs more.
        if (_state != VoxelBackendState.Pending) return _state;

        var material = VoxelShaderBundle.Load();
        if (material == null)
        {
            _state = VoxelBackendState.Failed;
            Plugin.Log.LogWarning($"Voxel backend '{Name}' unavailable: {VoxelShaderBundle.FailureReason}");
            return _state;
        }

        try
        {
            _template = material;

            // The marshalled size of VoxelInstance, which the shader's structured buffer reads
            // with the same stride.
            int stride = Marshal.SizeOf<VoxelInstance>();
            _buffer = new ComputeBuffer(capacity, stride);
            _state = VoxelBackendState.Ready;

            Plugin.Log.LogInfo(
                $"Voxel backend '{Name}' ready: {capacity} voxels, stride {stride} bytes, " +
                $"shader '{material.shader.name}'.");
        }
        catch (System.Exception e)
        {
            _state = VoxelBackendState.Failed;
            Plugin.Log.LogError($"Voxel backend '{Name}' failed to initialise: {e}");
        }
        return _state;
    }

    public void Upload(NativeArray<VoxelInstance> voxels, int count)
    {
        // Before Ready there is no buffer, so uploads and draws are dropped, not queued.
        if (_state != VoxelBackendState.Ready || count <= 0) return;

        // One copy of everything the draw will read this frame, in one go.
        _buffer.SetData(voxels, 0, 0, count);
    }

    public void Draw(ScriptableRenderContext context, Camera camera, in VoxelLook look, int slot, int start, int count)
    {
        if (_state != VoxelBackendState.Ready || count <= 0) return;

        var s = SlotFor(slot);
        if (s == null) return;

        // The material is set now but read when the context executes the command buffer. This is
        // why each slot needs its own material.
        s.Apply(in look, start);

        var cmd = CommandBufferPool.Get("UnholyRites.SpellVoxels.Custom");
        // Only the instance count goes to the draw; where the range starts reaches the shader
        // through _InstanceOffset, set in Apply.
        cmd.DrawMeshInstancedProcedural(s.Mesh, 0, s.Material, 0, count);
        context.ExecuteCommandBuffer(cmd);
        CommandBufferPool.Release(cmd);
    }

    private Slot SlotFor(int index)
    {
        // Negative slots draw nothing. Slots are created up to the one asked for, so slot 3 on a
        // fresh backend creates slots 0 to 3.
        if (index < 0) return null;

        while (_slots.Count <= index)
        {
            // A copy of the template, one per slot, bound to the shared instance buffer.
            var material = new Material(_template)
            {
                name = $"UnholyRites_SpellVoxels_Custom_{_slots.Count}",
                hideFlags = HideFlags.HideAndDontSave,
                enableInstancing = true,
            };
            // Bound once. The buffer is replaced only after Dispose, which destroys these
            // materials too.
            material.SetBuffer(InstanceBufferProperty, _buffer);
            _slots.Add(new Slot(material));
        }

        return _slots[index];
    }

    public void Dispose()
    {
        // Back to Pending, so a Prepare after Dispose loads the shader and allocates again.
        _state = VoxelBackendState.Pending;
        if (_buffer != null)
        {
            _buffer.Release();
            _buffer = null;
        }
        for (int i = 0; i < _slots.Count; i++) _slots[i].Dispose();
        _slots.Clear();
        _template = null;
    }

    /// <summary>One draw's worth of GPU state, and the last thing it was set to.</summary>
    /// <remarks>
    /// Change detection lives here rather than in the backend, because two slots sharing the
    /// backend's fields would each skip the other's SetFloat.
    /// </remarks>
    private sealed class Slot : System.IDisposable
    {
        // Shader property ids.
        private static readonly int BrightnessId = Shader.PropertyToID("_Brightness");
        private static readonly int CoreSharpnessId = Shader.PropertyToID("_CoreSharpness");
        private static readonly int EdgeSoftnessId = Shader.PropertyToID("_EdgeSoftness");
        private static readonly int CoreMixId = Shader.PropertyToID("_CoreMix");
        private static readonly int SpinId = Shader.PropertyToID("_Spin");
        private static readonly int AlignToOffsetId = Shader.PropertyToID("_AlignToOffset");
        private static readonly int SaturationId = Shader.PropertyToID("_Saturation");
        private static readonly int BlendOpId = Shader.PropertyToID("_BlendOp");
        private static readonly int AlphaClipId = Shader.PropertyToID("_AlphaClip");
        private static readonly int InstanceOffsetId = Shader.PropertyToID("_InstanceOffset");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        private static readonly int CullId = Shader.PropertyToID("_Cull");

        /// <summary>What this slot's material was last asked to be, so it is only asked again when it changes.</summary>
        private bool _applied;
        /// <summary>
        /// A -1 cast is no declared member, and NaN equals nothing, so together with _applied being
        /// false, the first Apply sets every property.
        /// </summary>
        private VoxelShape _shape = (VoxelShape)(-1);
        private VoxelBlending _blending = (VoxelBlending)(-1);
        private Vector4 _numbers = new(float.NaN, float.NaN, float.NaN, float.NaN);
        private Vector2 _colour = new(float.NaN, float.NaN);
        private float _align = float.NaN;
        private float _offset = float.NaN;

        internal Slot(Material material) => Material = material;

        internal Material Material { get; private set; }
        internal Mesh Mesh { get; private set; }

        internal void Apply(in VoxelLook look, int instanceOffset)
        {
            ApplyShape(look.Shape);
            ApplyBlend(look.Blending);
            ApplyNumbers(in look);

            // An int compared with NaN is never equal, so the first call always sets the offset.
            if (instanceOffset != _offset)
            {
                _offset = instanceOffset;
                Material.SetFloat(InstanceOffsetId, instanceOffset);
            }
            _applied = true;
        }

        private void ApplyShape(VoxelShape shape)
        {
            if (shape == _shape && _applied) return;
            _shape = shape;
            Mesh = VoxelMeshes.For(shape);

            if (shape == VoxelShape.Billboard)
            {
                Material.EnableKeyword(BillboardKeyword);
                // Culling is off so a quad shows from either side. Cubes cull back faces.
                Material.SetFloat(CullId, (float)CullMode.Off);
            }
            else
            {
                Material.DisableKeyword(BillboardKeyword);
                Material.SetFloat(CullId, (float)CullMode.Back);
            }
        }

        private void ApplyBlend(VoxelBlending blending)
        {
            // What writes depth is part of the blend, not of the look: a depth-written alpha-clip voxel
            // and an unwritten one are not two shades of the same thing.
            if (blending == _blending && _applied) return;
            _blending = blending;

            // Max keeps the brighter of the voxel and what is behind it. Like Additive, it writes
            // no depth.
            if (blending == VoxelBlending.Max)
            {
                Material.SetFloat(SrcBlendId, (float)BlendMode.One);
                Material.SetFloat(DstBlendId, (float)BlendMode.One);
                Material.SetFloat(BlendOpId, (float)BlendOp.Max);
                Material.SetFloat(ZWriteId, 0f);
                Material.SetFloat(AlphaClipId, 0.003f);
                return;
            }

            if (blending == VoxelBlending.Solid)
            {
                Material.SetFloat(SrcBlendId, (float)BlendMode.One);
                Material.SetFloat(DstBlendId, (float)BlendMode.Zero);
                // With One and Zero, the sum just replaces what is behind.
                Material.SetFloat(BlendOpId, (float)BlendOp.Add);
                Material.SetFloat(ZWriteId, 1f);

                // Occlusion needs the depth to be there, so the edge is clipped hard.
                Material.SetFloat(AlphaClipId, 0.5f);
                return;
            }

            Material.SetFloat(SrcBlendId, (float)BlendMode.One);
            Material.SetFloat(DstBlendId, (float)BlendMode.One);
            Material.SetFloat(BlendOpId, (float)BlendOp.Add);

            // Without this a cloud's voxels close behind one another vanish into the first written.
            Material.SetFloat(ZWriteId, 0f);

            Material.SetFloat(AlphaClipId, 0.003f);
        }

        private void ApplyNumbers(in VoxelLook look)
        {
            var numbers = new Vector4(look.Brightness, look.Softness, look.CoreSharpness, look.Spin);
            var colour = new Vector2(look.CoreMix, look.Saturation);
            float align = look.AlignToOffset ? 1f : 0f;

            // Unity's vector equality is approximate, so a change smaller than about 1e-5 does not
            // reach the material.
            if (numbers == _numbers && colour == _colour && align == _align && _applied) return;
            _numbers = numbers;
            _colour = colour;
            _align = align;

            Material.SetFloat(CoreMixId, colour.x);
            Material.SetFloat(SaturationId, colour.y);
            Material.SetFloat(BrightnessId, numbers.x);
            Material.SetFloat(EdgeSoftnessId, numbers.y);
            Material.SetFloat(CoreSharpnessId, numbers.z);
            Material.SetFloat(SpinId, numbers.w);
            Material.SetFloat(AlignToOffsetId, align);
        }

        public void Dispose()
        {
            if (Material != null)
            {
                // These materials are HideAndDontSave and live until destroyed here.
                Object.Destroy(Material);
                Material = null;
            }
            Mesh = null;
        }
    }

    /// <summary>
    /// Calls through the interface reach the same public Draw as direct calls.
    /// </summary>
    void ISpellVoxelBackend.Draw(ScriptableRenderContext context, Camera camera, in VoxelLook look, int slot, int start, int count)
        => Draw(context, camera, in look, slot, start, count);
}
