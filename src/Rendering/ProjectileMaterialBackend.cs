/*
 * Draws spell voxels with the game's projectile mesh and a private copy of its projectile
 * material, fed per instance through a compute buffer. Prepare must bring the state to Ready
 * before Upload and Draw do anything. It stays Pending while the game's rendering singleton, mesh
 * or material is missing, and turns Failed if setup throws. Upload converts each VoxelInstance
 * into the projectile instance layout in a parallel job and copies the first count entries to the
 * GPU; Draw issues one procedural instanced draw over them. Dispose frees what Prepare made and
 * returns to Pending so Prepare can run again.
 */
using System.Runtime.InteropServices;
using PerfectRandom.Sulfur.Core;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnholyRites.Spells.Runtime;

namespace UnholyRites.Rendering
{
    // The stand-in: reuses the game's own projectile material.
    internal sealed class ProjectileMaterialBackend : ISpellVoxelBackend
    {
        /// <summary>
        /// Prepare binds the compute buffer to the copied material under this property name.
        /// </summary>
        private const string InstanceBufferProperty = "_ProjectilesInstanceData";

        /// <summary>
        /// CPU staging array sized to the capacity given to Prepare and allocated uninitialized, so
        /// only the slots written by the latest Upload hold meaningful data.
        /// </summary>
        private NativeArray<ProjectileRendering.InstanceData> _instances;
        private ComputeBuffer _buffer;
        private Material _material;
        private Mesh _mesh;
        /// <summary>
        /// Only Prepare moves this to Ready or Failed, and only Dispose puts it back to Pending.
        /// </summary>
        private VoxelBackendState _state = VoxelBackendState.Pending;
        /// <summary>
        /// Keeps the offset warning in Draw to a single log line; Dispose does not reset it.
        /// </summary>
        private bool _warnedAboutOffset;

        public string Name { get { return VoxelBackends.StandIn; } }
        public VoxelBackendState State { get { return _state; } }

        public VoxelBackendState Prepare(int capacity)
        {
            // Once Ready or Failed, the cached state is returned without reallocating, so a Failed
            // backend stays Failed until Dispose.
            if (_state != VoxelBackendState.Pending) return _state;

            SulfurCustomRendering rendering = SulfurCustomRendering.instance;
            // Missing game pieces count as not yet available rather than as a failure, so the
            // caller can retry on a later frame.
            if (rendering == null || rendering.projectileMesh == null || rendering.projectileMaterial == null)
                return VoxelBackendState.Pending;

            try
            {
                // The mesh belongs to the game and is only borrowed; Dispose drops the reference
                // without destroying it.
                _mesh = rendering.projectileMesh;

                // A private copy, because the buffer binding and keywords are ours to set.
                _material = new Material(rendering.projectileMaterial)
                {
                    name = "UnholyRites_SpellVoxels_StandIn",
                    hideFlags = HideFlags.HideAndDontSave,
                };

                // The GPU element size is taken from the managed layout of the projectile instance
                // struct, so the buffer and the converted array share one stride.
                int stride = Marshal.SizeOf<ProjectileRendering.InstanceData>();
                // Any exception from these allocations lands in the catch and marks the backend
                // Failed; objects already created stay assigned until Dispose.
                _buffer = new ComputeBuffer(capacity, stride);
                _material.SetBuffer(InstanceBufferProperty, _buffer);
                _instances = new NativeArray<ProjectileRendering.InstanceData>(capacity, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

                _state = VoxelBackendState.Ready;
                Plugin.Log.LogInfo(
                    $"Voxel backend '{Name}' ready: {capacity} voxels, stride {stride} bytes, " +
                    $"mesh '{_mesh.name}' ({_mesh.vertexCount} verts).");
            }
            catch (System.Exception error)
            {
                _state = VoxelBackendState.Failed;
                Plugin.Log.LogError($"Voxel backend '{Name}' failed to initialise: {error}");
            }
            return _state;
        }

        public void Upload(NativeArray<VoxelInstance> voxels, int count)
        {
            // count is not checked against capacity, so it must not exceed the value given to
            // Prepare, since both arrays have that length.
            if (_state != VoxelBackendState.Ready || count <= 0) return;

            // The job runs in batches of 256 and is completed at once, so _instances is fully
            // written before SetData reads it on the main thread.
            new ConvertJob { voxels = voxels, instances = _instances }.Schedule(count, 256).Complete();
            // Copies source elements [0, count) into the buffer starting at element 0.
            _buffer.SetData(_instances, 0, 0, count);
        }

        public void Draw(ScriptableRenderContext context, Camera camera, in VoxelLook look, int slot, int start, int count)
        {
            if (_state != VoxelBackendState.Ready || count <= 0) return;
            // Any nonzero start is refused, so when several groups exist only the group that
            // starts at 0 is drawn.
            if (start != 0)
            {
                // This backend has no per-group offset uniform, so it can only
                // draw from the top of the buffer.
                if (!_warnedAboutOffset)
                {
                    _warnedAboutOffset = true;
                    Plugin.Log.LogWarning(
                        $"Voxel backend '{Name}' was asked to draw from offset {start} and cannot. " +
                        "It has no instance-offset uniform, so it is only usable as a look that draws everything.");
                }
                return;
            }
            // The pooled command buffer carries a single draw, runs on the render context right
            // away and is then returned.
            CommandBuffer cmd = CommandBufferPool.Get("UnholyRites.SpellVoxels.StandIn");
            // Submesh 0 and shader pass 0; instance data comes from the buffer bound in Prepare.
            cmd.DrawMeshInstancedProcedural(_mesh, 0, _material, 0, count);
            context.ExecuteCommandBuffer(cmd);
            CommandBufferPool.Release(cmd);
        }

        public void Dispose()
        {
            // Back to Pending so a later Prepare allocates everything again.
            _state = VoxelBackendState.Pending;
            if (_buffer != null)
            {
                _buffer.Release();
                _buffer = null;
            }
            if (_instances.IsCreated) _instances.Dispose();
            if (_material != null)
            {
                // Only the private material copy is destroyed, never the game's original.
                Object.Destroy(_material);
                _material = null;
            }
            _mesh = null;
        }

        /// <summary>
        /// Calls made through the interface forward to the public Draw, so both paths run the same
        /// checks.
        /// </summary>
        void ISpellVoxelBackend.Draw(ScriptableRenderContext context, Camera camera, in VoxelLook look, int slot, int start, int count) => Draw(context, camera, in look, slot, start, count);

        private struct ConvertJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<VoxelInstance> voxels;
            [WriteOnly] public NativeArray<ProjectileRendering.InstanceData> instances;

            /// <summary>
            /// Builds five trail points stepping 0.012 units downward; a voxel at y = 1 gives y
            /// values 1, 0.988, 0.976, 0.964 and 0.952. Inner width is half the scale and outer
            /// width the full scale.
            /// </summary>
            public void Execute(int i)
            {
                VoxelInstance v = voxels[i];

                float3 trail = new float3(0f, 0.012f, 0f);
                instances[i] = new ProjectileRendering.InstanceData
                {
                    position0  = v.Position,
                    position1  = v.Position - trail,
                    position2  = v.Position - trail * 2f,
                    position3  = v.Position - trail * 3f,
                    position4  = v.Position - trail * 4f,
                    mainColor  = v.Color,
                    coreColor  = v.CoreColor,
                    scale      = v.Scale,
                    innerWidth = v.Scale * 0.5f,
                    outerWidth = v.Scale,
                };
            }
        }
    }
}
