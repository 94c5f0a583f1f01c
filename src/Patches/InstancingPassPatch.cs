/*
 * After the game's instancing render pass, draws the spell session's voxels for that pass's
 * camera, then the render probe while its configured instance count is above zero. Each draw has
 * its own try, so a failing voxel draw does not stop the probe. A failing probe sets the count to
 * 0, which makes later frames skip it.
 */
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Draws the spell's voxels each frame, after the game's own GPU instancing pass, and the
    /// render probe while it is enabled.
    /// </summary>
    [HarmonyPatch(typeof(InstancingPass), nameof(InstancingPass.Execute))]
    internal static class InstancingPassPatch
    {
        /// <summary>
        /// Set on the first call, so the camera name and type are logged only once.
        /// </summary>
        private static bool _loggedFirstCall;

        static void Postfix(ScriptableRenderContext context, ref RenderingData renderingData)
        {
            // The camera comes from the pass's rendering data and may be null, which the log line
            // allows for.
            Camera camera = renderingData.cameraData.camera;

            if (!_loggedFirstCall) {
                _loggedFirstCall = true;
                Plugin.Log.LogInfo("Instancing pass hook reached. First camera: '"
                    + (camera != null ? camera.name : "null") + "' type "
                    + (camera != null ? camera.cameraType.ToString() : "n/a") + ".");
            }

            try { Plugin.Session?.Draw(context, camera); }
            catch (System.Exception e) { Plugin.Log.LogError($"Spell voxel draw failed: {e}"); }

            if (Plugin.ProbeInstanceCount == null || Plugin.ProbeInstanceCount.Value <= 0) return;
            try { Rendering.VoxelRenderProbe.Draw(context, camera); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Render probe draw failed, disabling: {e}");
                // Writing 0 here makes the count check above return early on every later frame.
                Plugin.ProbeInstanceCount.Value = 0;
            }
        }
    }
}
