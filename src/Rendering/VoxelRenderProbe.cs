using System;
using System.Diagnostics;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnholyRites.Spells;
using UnholyRites.Spells.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace UnholyRites.Rendering;

/// <summary>
/// A synthetic rendering load, built without casting anything, to measure a backend.
/// </summary>
/// <remarks>
/// Each rendered frame fills a sphere of instances ahead of the game camera and draws them with the
/// backend the current look asks for, logging frame, fill and upload times every two seconds.
/// </remarks>
internal static class VoxelRenderProbe
{
    /// <summary>
    /// Caps both the configured count and Capacity.
    /// </summary>
    private const int MaxInstances = 300000;
    private static NativeArray<VoxelInstance> _voxels;
    private static ISpellVoxelBackend _backend;
    private static string _requested;
    private static int _preparedCapacity;
    private static int _capacity;
    private static int _activeCount;

    /// <summary>
    /// -1 matches no frame, so the first Draw, and the first after ReleaseBuffer, always fills.
    /// </summary>
    private static int _filledFrame = -1;
    private static double _fillMs, _uploadMs;
    private static float _reportAccumulator;
    private static int _reportFrames;
    private static float _reportFrameTime;

    private static readonly Stopwatch FillTimer = new Stopwatch();
    private static readonly Stopwatch UploadTimer = new Stopwatch();

    /// <summary>
    /// The per-instance data is built by a parallel job rather than on the main thread.
    /// </summary>
    private struct FillJob : IJobParallelFor
    {
        [WriteOnly] public NativeArray<VoxelInstance> voxels;
        public float3 origin;
        public float time, radius, scale;

        public void Execute(int i)
        {
            float r1 = Hash01(i, 0), r2 = Hash01(i, 1), r3 = Hash01(i, 2);

            // Spread over a shell of `radius`, so it reads as a swarm and not a disc.
            float yaw = r1 * 2f * Mathf.PI + time * 0.2f;
            // acos(2u - 1) of a uniform u spreads points evenly over the sphere instead of
            // bunching them at the poles.
            float pitch = math.acos(2f * r2 - 1f);
            // Between 0.6 and 1.0 of radius: with radius 10, points land 6 to 10 m from the
            // origin.
            float r = radius * (0.6f + 0.4f * r3);
            math.sincos(pitch, out float sp, out float cp);
            math.sincos(yaw, out float sy, out float cy);

            // Each point also bobs vertically by up to 0.5 m, phased per instance by r1.
            var position = origin + new float3(r * sp * cy, r * cp + math.sin(time + r1 * 6.283f) * 0.5f,
                r * sp * sy);

            voxels[i] = new VoxelInstance
            {
                Position = position,

                // A hot ember orange with a near-white core.
                Color = new float3(1f, 0.35f + 0.4f * r3, 0.1f),
                CoreColor = new float3(1f, 0.9f, 0.7f),
                Scale = scale,
                Random = Hash(i, 3),
            };
        }

        /// <summary>Integer hash, so positions are stable frame to frame (no shimmer to misread).</summary>
        private static uint Hash(int index, int channel)
        {
            // The int product wraps, and the uint cast keeps the low 32 bits.
            uint h = (uint)(index * 747796405 + channel * 2891336453U);
            h = ((h ^ (h >> 15)) * 2246822519U);
            h = ((h ^ (h >> 13)) * 3266489917U);
            return h ^ (h >> 16);
        }

        /// <summary>
        /// The low 24 bits fit a float's mantissa exactly. Dividing by 0xFFFFFF gives 0 to 1
        /// inclusive.
        /// </summary>
        private static float Hash01(int index, int channel) =>
            (Hash(index, channel) & 0xFFFFFF) / (float)0xFFFFFF;
    }

    internal static void Draw(ScriptableRenderContext context, Camera camera)
    {
        if (camera == null || camera.cameraType != CameraType.Game) return;

        int want = Mathf.Clamp(Plugin.ProbeInstanceCount.Value, 0, MaxInstances);
        if (want == 0) return;

        // Backend first: rebuilding it releases the probe's buffer, which EnsureBuffer then
        // allocates again.
        var backend = EnsureBackend(want);
        if (backend == null || !EnsureBuffer(want)) return;

        // Several game cameras can render in one frame. Only the first fills, uploads and reports;
        // the others draw the same data.
        if (_filledFrame != Time.frameCount)
        {
            _filledFrame = Time.frameCount;
            _activeCount = want;

            Fill(camera, want);
            Upload(backend, want);
            Report(want, backend.Name);
        }

        if (_activeCount > 0)
            backend.Draw(context, camera, Look(), 0, 0, _activeCount);
    }

    /// <summary>
    /// Resolves the backend for the current <see cref="VoxelLook"/>, rebuilding only when the
    /// backend changes or a bigger one is needed.
    /// </summary>
    private static ISpellVoxelBackend EnsureBackend(int requested)
    {
        string wanted = VoxelBackends.Normalise(Look().Backend);
        int capacity = Capacity(requested);
        // Capacity only grows, so a lower count keeps the larger backend.
        bool rebuild = !string.Equals(wanted, _requested, StringComparison.Ordinal)
            || capacity > _preparedCapacity;

        if (rebuild)
        {
            _requested = wanted;
            _backend?.Dispose();
            _backend = VoxelBackends.Create(wanted);
            _preparedCapacity = capacity;

            // A new backend owns its own buffer; the probe's starts over with it.
            ReleaseBuffer();
        }
        if (_backend == null) return null;

        var state = _backend.Prepare(_preparedCapacity);
        if (state == VoxelBackendState.Ready) return _backend;
        // Pending draws nothing this frame and asks again the next frame.
        if (state == VoxelBackendState.Pending) return null;

        // If the requested path cannot draw, fall back to the stand-in rather than drawing nothing.
        if (_backend is ProjectileMaterialBackend)
        {
            Plugin.Log.LogWarning("Render probe has no backend that can draw; disabling.");
            Plugin.ProbeInstanceCount.Value = 0;
            return null;
        }

        Plugin.Log.LogWarning($"Render probe: backend '{_backend.Name}' is unavailable, measuring the stand-in instead.");
        _backend.Dispose();
        _backend = new ProjectileMaterialBackend();
        ReleaseBuffer();
        return _backend.Prepare(_preparedCapacity) == VoxelBackendState.Ready ? _backend : null;
    }

    /// <summary>The look in force: J's choice, or the default look.</summary>
    private static VoxelLook Look() => VoxelLooks.Override ?? VoxelLooks.Default;

    /// <summary>
    /// 5000 gives 8192 and 200000 gives 262144. 270000 gives 524288, clamped to 300000. Because
    /// want is already clamped to MaxInstances, Capacity(want) is always at least want.
    /// </summary>
    private static int Capacity(int requested) =>
        Mathf.Min(Mathf.NextPowerOfTwo(Mathf.Max(requested, 1024)), MaxInstances);

    /// <summary>
    /// Allocates the probe's buffer when it is missing or too small.
    /// </summary>
    private static bool EnsureBuffer(int requested)
    {
        if (_voxels.IsCreated && _capacity >= requested) return true;

        try
        {
            ReleaseBuffer();
            _capacity = Capacity(requested);
            // Uninitialised memory is enough: Fill writes every index below count before Upload
            // reads them, and nothing above count is uploaded.
            _voxels = new NativeArray<VoxelInstance>(_capacity, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            Plugin.Log.LogInfo($"Render probe buffer allocated: {_capacity} voxels.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Render probe could not allocate its buffer, disabling: {e}");
            Plugin.ProbeInstanceCount.Value = 0;
            return false;
        }
        return true;
    }

    private static void Fill(Camera camera, int count)
    {
        FillTimer.Restart();

        // A point 12 m ahead of the camera.
        var tf = camera.transform;
        var job = new FillJob
        {
            voxels = _voxels,
            origin = (float3)tf.position + (float3)tf.forward * 12f,
            time = Time.time,
            radius = Mathf.Max(Plugin.ProbeRadius.Value, 0.1f),
            scale = Mathf.Max(Plugin.ProbeInstanceScale.Value, 0.001f),
        };

        // Batches of 512 indices. Complete blocks, so the fill time includes scheduling and
        // waiting.
        job.Schedule(count, 512).Complete();

        FillTimer.Stop();
        _fillMs = FillTimer.Elapsed.TotalMilliseconds;
    }

    private static void Upload(ISpellVoxelBackend backend, int count)
    {
        UploadTimer.Restart();
        backend.Upload(_voxels, count);
        UploadTimer.Stop();
        _uploadMs = UploadTimer.Elapsed.TotalMilliseconds;
    }

    private static void Report(int count, string backendName)
    {
        _reportFrames++;
        _reportFrameTime += Time.unscaledDeltaTime;
        _reportAccumulator += Time.unscaledDeltaTime;
        // Runs once per filled frame, so the window counts frames, not cameras.
        if (_reportAccumulator < 2f) return;

        // 120 frames over 2.0 s gives 16.67 ms, 60 fps. Fill and upload are the last frame's
        // values, not averages.
        float ms = _reportFrameTime / Mathf.Max(_reportFrames, 1) * 1000f;
        Plugin.Log.LogInfo(
            $"Render probe [{backendName}]: {count} instances | frame {ms:F2} ms " +
            $"({1000f / Mathf.Max(ms, 0.001f):F0} fps) | " +
            $"fill {_fillMs:F2} ms | upload {_uploadMs:F2} ms");

        _reportAccumulator = 0f;
        _reportFrames = 0;
        _reportFrameTime = 0f;
    }

    /// <summary>
    /// Releases the backend and the probe's buffer.
    /// </summary>
    internal static void Dispose()
    {
        _backend?.Dispose();
        _backend = null;
        _requested = null;
        _preparedCapacity = 0;
        ReleaseBuffer();
    }

    /// <summary>
    /// Frees the probe's buffer and resets the counts with it, so the buffer and the active count
    /// cannot describe two different worlds.
    /// </summary>
    private static void ReleaseBuffer()
    {
        if (_voxels.IsCreated) _voxels.Dispose();
        _capacity = 0;
        _activeCount = 0;
        _filledFrame = -1;
    }
}
