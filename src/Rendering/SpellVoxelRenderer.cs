/*
 * Collects voxels from the spell runtime once per frame, uploads them to a single backend and
 * draws them grouped by visual look. Build has to run before Draw in a frame. It regroups patterns
 * when the look override changes, selects or replaces the backend, retires emissions, fills the
 * shared voxel array and uploads it. BuildVoxels receives the pattern-to-group map and fills one
 * range per group. Draw then asks the backend to draw each non-empty range with that group's look.
 * When a backend fails, ProjectileMaterialBackend takes over, and if that fails too, no backend is
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PerfectRandom.Sulfur.Core;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnholyRites.Spells.Runtime;
using VoxelPattern = UnholyRites.Spells.VoxelPattern;

namespace UnholyRites.Rendering
{
    // Draws every live emission as instanced voxels through the selected backend.
    internal sealed class SpellVoxelRenderer : IDisposable
    {
        /// <summary>
        /// Clamped to 256..65536 in the constructor; it sizes the voxel array and every backend's
        /// buffers.
        /// </summary>
        private readonly int _capacity;

        /// <summary>
        /// Pattern values index _groupOfPattern, and EnsureGroups casts each index from 0 to this
        /// count minus 1 back to a pattern.
        /// </summary>
        private static readonly int PatternCount = System.Enum.GetValues(typeof(VoxelPattern)).Length;

        /// <summary>
        /// Maps each pattern value to the index of its look group in _looks and _ranges.
        /// </summary>
        private readonly int[] _groupOfPattern = new int[PatternCount];
        private VoxelLook[] _looks = new VoxelLook[1];
        private VoxelRange[] _ranges = new VoxelRange[1];
        private VoxelLook? _groupedFor = VoxelLooks.Default;

        private NativeArray<VoxelInstance> _voxels;
        private ISpellVoxelBackend _backend;
        /// <summary>
        /// Starts false, so the first EnsureGroups always rebuilds, whatever _groupedFor holds.
        /// </summary>
        private bool _grouped;
        private string _requested;
        private bool _allocated;
        /// <summary>
        /// Voxel count from the last Build; Draw does nothing while it is zero or below.
        /// </summary>
        private int _drawCount;
        /// <summary>
        /// Starts at -1 so the very first frame always builds.
        /// </summary>
        private int _builtFrame = -1;

        public SpellVoxelRenderer(int capacity)
        {
            _capacity = Mathf.Clamp(capacity, 256, 65536);
        }

        public int LastDrawCount => _drawCount;

        public void Build(SpellRuntime runtime, float now)
        {
            // EnsureBuffer always returns true as written, so only a null runtime stops here.
            if (runtime == null || !EnsureBuffer()) return;
            // The render loop can fire several times a frame, and a second
            // build would mean a second backend Upload; build once per frame.
            if (_builtFrame == Time.frameCount) return;
            _builtFrame = Time.frameCount;
            // Reset before any later early return, so a frame with no ready backend draws nothing.
            _drawCount = 0;

            // Groups are settled first because EnsureBackend reads _looks[0].
            EnsureGroups();

            // EnsureBackend can swap the backend when configuration changed
            // between frames.
            ISpellVoxelBackend backend = EnsureBackend();

            // Retire runs before BuildVoxels each frame, using the same time.
            runtime.Retire(now);
            // The count is kept even when no backend is ready, so LastDrawCount still reports it.
            int count = runtime.BuildVoxels(_voxels, now, _groupOfPattern, _ranges);
            _drawCount = count;
            if (backend == null || count == 0) return;

            // The whole build is uploaded once; groups are drawn from it by range.
            backend.Upload(_voxels, count);
        }

        public void Draw(ScriptableRenderContext context, Camera camera)
        {
            // Only game cameras get voxels, and nothing draws after Dispose has cleared the
            // backend.
            if (_backend == null || _drawCount <= 0 || camera == null || camera.cameraType != CameraType.Game) return;
            for (int i = 0; i < _ranges.Length; i++)
            {
                // Empty groups are skipped; the group index is passed on as the slot.
                if (_ranges[i].Count <= 0) continue;
                _backend.Draw(context, camera, _looks[i], i, _ranges[i].Start, _ranges[i].Count);
            }
        }

        private void EnsureGroups()
        {
            VoxelLook? looked = VoxelLooks.Override;
            // Nullable.Equals treats two nulls as equal and otherwise compares the VoxelLook
            // values, so regrouping happens only when the override changes.
            if (_grouped && Nullable.Equals(looked, _groupedFor)) return;
            _groupedFor = looked;
            _grouped = true;

            // With an override, every pattern maps to group 0 and one range holds all voxels.
            if (looked.HasValue)
            {
                _looks = new VoxelLook[] { looked.Value };
                Array.Clear(_groupOfPattern, 0, _groupOfPattern.Length);
                _ranges = new VoxelRange[1];
                return;
            }

            var merged = new List<VoxelLook>();
            // Patterns whose looks match under Same share a group, in first-seen order; if
            // patterns 0 and 2 match and 1 differs, the map becomes 0, 1, 0 with two groups.
            for (int pattern = 0; pattern < _groupOfPattern.Length; pattern++)
            {
                VoxelLook look = VoxelLooks.For((VoxelPattern)pattern);
                int at = merged.FindIndex(other => Same(other, look));
                if (at < 0)
                {
                    at = merged.Count;
                    merged.Add(look);
                }
                _groupOfPattern[pattern] = at;
            }
            _looks = merged.ToArray();
            _ranges = new VoxelRange[_looks.Length];
        }

        /// <summary>
        /// Floats are compared exactly and backend names ordinally; fields not listed here never
        /// split a group.
        /// </summary>
        private static bool Same(VoxelLook a, VoxelLook b)
        {
            return string.Equals(a.Backend, b.Backend, System.StringComparison.Ordinal)
                && a.Shape == b.Shape && a.Blending == b.Blending && a.Brightness == b.Brightness
                && a.Softness == b.Softness && a.CoreSharpness == b.CoreSharpness && a.CoreMix == b.CoreMix
                && a.Saturation == b.Saturation && a.Spin == b.Spin && a.AlignToOffset == b.AlignToOffset;
        }

        // Backend selection follows whatever group 0 turns out to be; one
        // backend draws every group.
        private ISpellVoxelBackend EnsureBackend()
        {
            // Compared with the last request, so a configuration change replaces the backend once
            // instead of every frame.
            string requested = VoxelBackends.Normalise(_looks[0].Backend);
            if (!string.Equals(requested, _requested, StringComparison.Ordinal))
            {
                _requested = requested;
                // Whatever Create returns replaces the current backend, which Swap disposes first.
                Swap(VoxelBackends.Create(requested), $"configuration asked for '{requested}'");
            }
            if (_backend == null) return null;

            VoxelBackendState state = _backend.Prepare(_capacity);
            // Pending means not ready yet: nothing is drawn this frame, and Prepare is called
            // again on the next Build.
            if (state == VoxelBackendState.Pending) return null;
            if (state == VoxelBackendState.Ready) return _backend;

            // Failed: if the fallback itself failed, no backend is kept, and since _requested is
            // unchanged nothing is retried until the configuration changes.
            if (_backend is ProjectileMaterialBackend)
            {
                Swap(null, "no backend could be brought up");
                return null;
            }

            string failed = _backend.Name;
            // Otherwise the fallback is prepared at once; if it is only Pending, null is returned
            // and the normal path retries it next frame.
            Swap(new ProjectileMaterialBackend(), $"'{failed}' is unavailable");
            return _backend.Prepare(_capacity) == VoxelBackendState.Ready ? _backend : null;
        }

        private void Swap(ISpellVoxelBackend backend, string reason)
        {
            if (_backend != null) _backend.Dispose();
            _backend = backend;
            Plugin.Log.LogInfo($"Voxel backend is now '{(backend?.Name ?? "none")}' — {reason}.");
        }

        private bool EnsureBuffer()
        {
            // Allocates once; Dispose clears the flag so a later Build allocates again.
            if (_allocated) return true;
            _voxels = new NativeArray<VoxelInstance>(_capacity, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            _allocated = true;
            return true;
        }

        public void Dispose()
        {
            if (_backend != null)
            {
                _backend.Dispose();
                _backend = null;
            }
            if (_voxels.IsCreated) _voxels.Dispose();
            _allocated = false;
            // Forgotten with the backend, so a later Build creates the requested one again.
            _requested = null;
        }
    }
}
