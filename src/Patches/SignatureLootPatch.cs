using HarmonyLib;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Content;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Reveals a signature spell when a unit pays out its loot for the first time.
    /// </summary>
    [HarmonyPatch(typeof(Unit), nameof(Unit.SpawnLoot))]
    internal static class SignatureLootPatch
    {
        static void Prefix(bool ___hasDroppedLoot, out bool __state)
        {
            // The flag before SpawnLoot. Postfix compares it with after, so a repeat call that
            // drops nothing reveals nothing.
            __state = ___hasDroppedLoot;
        }

        static void Postfix(Unit __instance, bool ___hasDroppedLoot, bool __state)
        {
            if (!__state && ___hasDroppedLoot)
                Acquisition.OnUnitPaidOut(__instance);
        }
    }
}
