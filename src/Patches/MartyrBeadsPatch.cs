using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Staves;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Offers the player a rescue instead of death.
    ///
    /// CheckShouldDie is what asks whether this state would kill, so refusing here leaves the
    /// unit standing.
    /// </summary>
    [HarmonyPatch(typeof(Unit), nameof(Unit.CheckShouldDie))]
    internal static class MartyrBeadsPatch
    {
        static void Postfix(Unit __instance, ref bool __result)
        {
            // Only a verdict of death is reconsidered, and only for the player unit. An error
            // leaves the death in place.
            if (!__result || __instance == null) return;
            try
            {
                var gm = StaticInstance<GameManager>.Instance;
                if (gm != null && __instance == gm.PlayerUnit && MartyrBeads.TryRescue(__instance))
                    __result = false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Martyr's beads failed: " + e.Message);
            }
        }
    }
}
