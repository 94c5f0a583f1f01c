using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Items;
using UnholyRites.Content;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Keeps spell scrolls out of the reroll bench's oil slot.
    /// </summary>
    [HarmonyPatch(typeof(SingleItemPerSlotGrid), nameof(SingleItemPerSlotGrid.PassesFilter))]
    internal static class RerollGridFilterPatch
    {
        static bool Prefix(SingleItemPerSlotGrid __instance, InventoryItem item, ref bool __result)
        {
            try
            {
                // Only a spell scroll offered to an oil slot is refused. Every other grid and item
                // goes to vanilla.
                if (__instance.filterType != ItemFilterType.Oil
                    || item == null
                    || !SpellContent.IsSpellScroll(item.itemDefinition))
                    return true;

                // Keep vanilla away from the inherited oil definition for this narrow case.
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Reroll grid filter check failed: {e}");
                // On error vanilla's filter decides.
                return true;
            }
        }
    }
}
