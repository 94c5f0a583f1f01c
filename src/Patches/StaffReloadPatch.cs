using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Items;
using UnholyRites.Staves;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Resets a held staff's spell segments when the game reloads, before the game's own
    /// reload runs.
    /// </summary>
    [HarmonyPatch(typeof(EquipmentManager), nameof(EquipmentManager.Reload))]
    internal static class StaffReloadPatch
    {
        static void Prefix()
        {
            try
            {
                // Runs ahead of the game's Reload, which still happens. Segments are reset only
                // while a staff is equipped.
                if (HeldStaff.Equipped) Plugin.Session?.ResetSegments();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Staff reload check failed: {e}");
            }
        }
    }
}
