using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Items;
using UnholyRites.Content;
using UnholyRites.Staves;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Tells the game how many spells a spell staff will still take, counted against the
    /// staff's own slot budget.
    /// </summary>
    [HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.EmptyEnchantmentSlots))]
    internal static class StaffEmptySlotsPatch
    {
        static void Postfix(InventoryItem __instance, ref int __result)
        {
            try
            {
                if (__instance == null || !SpellContent.IsStaff(__instance.itemDefinition)) return;

                // For staves vanilla's count is replaced outright. Clamped at 0, so 4 spells on a
                // 3-slot staff report no free slots instead of -1.
                int free = StaffDefinitions.Of(__instance).Slots - __instance.enchantments.Count;
                __result = free > 0 ? free : 0;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Staff free-slot count failed: {e}");
            }
        }
    }
}
