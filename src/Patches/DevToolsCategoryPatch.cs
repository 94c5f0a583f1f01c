/*
 * Before the developer panel builds its spawn menu, this patch reaches its private category table
 * by reflection and adds a heading holding the mod's spawnable items, keyed by item id. The field
 * lookup happens once and is cached in the two static fields. If the field is missing, a warning
 * is logged on each menu build and nothing is added.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.DevTools;
using PerfectRandom.Sulfur.Core.Items;
using UnholyRites.Content;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Puts the mod's items into the developer panel's spawn menu, under its own heading,
    /// just before the menu reads its category table.
    /// </summary>
    [HarmonyPatch(typeof(DevToolsManager), nameof(DevToolsManager.PopulateSpawnMenuItems))]
    internal static class DevToolsCategoryPatch
    {
        private const string CategoryName = "Unholy Rites";

        private static void Prefix(DevToolsManager __instance)
        {
            try
            {
                // With nothing to add, no empty heading is created.
                if (SpellContent.SpawnableItems.Count == 0) return;

                // _resolved stays true even when the lookup returns null, so a missing field is
                // never searched for again.
                if (!_resolved) { _resolved = true; _categoriesField = AccessTools.Field(typeof(DevToolsManager), "itemListsByCategory"); }
                if (_categoriesField == null)
                {
                    Plugin.Log.LogWarning("Could not find the spawn menu's category table; mod items will not be listed.");
                    return;
                }

                var categories = _categoriesField.GetValue(__instance)
                    as Dictionary<string, Dictionary<ItemId, ItemDefinition>>;
                // The as-cast yields null if the field holds a different type, and the patch then
                // does nothing.
                if (categories == null) return;

                // An existing heading is reused, so repeated menu builds keep a single entry for
                // it.
                if (!categories.TryGetValue(CategoryName, out var list))
                {
                    list = new Dictionary<ItemId, ItemDefinition>();
                    categories[CategoryName] = list;
                }

                IReadOnlyList<ItemDefinition> items = SpellContent.SpawnableItems;
                // Assigning by id overwrites an item already listed under that id, so repeated
                // builds add no duplicates, and null items are skipped.
                for (int i = 0; i < items.Count; i++)
                    if (items[i] != null) list[items[i].id] = items[i];
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to add the spell category to the spawn menu: {e}");
            }
        }

        private static FieldInfo _categoriesField;
        private static bool _resolved;
    }
}
