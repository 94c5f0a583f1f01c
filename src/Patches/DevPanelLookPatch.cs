using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Movement;
using UnholyRites.Dev;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Holds the camera still while the developer panel's rotation fields are being typed in, so
    /// the values can be entered without the view drifting.
    /// </summary>
    [HarmonyPatch(typeof(ExtendedCameraController), nameof(ExtendedCameraController.RotateCamera))]
    internal static class DevPanelLookPatch
    {
        static void Prefix(ref float newHorizontalInput, ref float newVerticalInput)
        {
            try
            {
                // The inputs are zeroed instead of skipping RotateCamera, so the rest of the
                // method still runs, only with no turn.
                if (!DevTools.CapturingInput) return;
                newHorizontalInput = 0f;
                newVerticalInput = 0f;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Developer panel look suppression failed: {e}");
            }
        }
    }
}
