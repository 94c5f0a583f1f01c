using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace UnholyRites.Rendering;

/// <summary>
/// Where a backend stands in getting ready to draw.
/// </summary>
internal enum VoxelBackendState
{
    /// <summary>Not yet; ask again next frame.</summary>
    Pending,

    /// <summary>Can draw.</summary>
    Ready,

    /// <summary>Never; fall back.</summary>
    Failed,
}

/// <summary>
/// What one voxel is drawn as.
/// </summary>
internal enum VoxelShape
{
    /// <summary>The cube mesh, back faces culled.</summary>
    Cube,

    /// <summary>A camera-facing quad, culling off.</summary>
    Billboard,
}

/// <summary>
/// How a voxel's colour meets what is behind it.
/// </summary>
internal enum VoxelBlending
{
    /// <summary>Added on top, without writing depth.</summary>
    Additive,

    /// <summary>Opaque, writing depth.</summary>
    Solid,

    /// <summary>The brighter of the two, without writing depth.</summary>
    Max,
}

/// <summary>
/// One render path for spell voxels. Backends share the instance buffer and the fill; only the
/// draw call differs.
/// </summary>
internal interface ISpellVoxelBackend : System.IDisposable
{
    string Name { get; }
    VoxelBackendState State { get; }

    /// <summary>
    /// Pending, and may be called again, while resources are missing. Once Ready or Failed it keeps
    /// that state, and the first capacity sticks.
    /// </summary>
    VoxelBackendState Prepare(int capacity);

    /// <summary>Copies the first <paramref name="count"/> voxels to the GPU; nothing unless Ready.</summary>
    void Upload(NativeArray<VoxelInstance> voxels, int count);

    /// <summary>One instanced draw of a range.</summary>
    void Draw(ScriptableRenderContext context, Camera camera, in VoxelLook look, int slot, int start, int count);
}
