/*
 * Before ItemDescription.Setup runs, calls the description's private ClearDescription method by
 * reflection so rows left from an earlier setup are removed. The method is looked up once. If it
 * is missing, one warning is logged and Setup runs without the clear.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.UI.ItemDescription;
using PerfectRandom.Sulfur.Core.Items;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Keeps each item description to one set of rows by running the description's own clear
    /// step before it is set up.
    /// </summary>
    [HarmonyPatch(typeof(ItemDescription), nameof(ItemDescription.Setup), new[] { typeof(InventoryItem) })]
    internal static class ItemDescriptionClearPatch
    {
        private static MethodInfo _clear;
        private static bool _resolved;
        // Keeps the warning to a single log line, even though every later Setup call returns
        // early.
        private static bool _reported;

        static void Prefix(ItemDescription __instance)
        {
            try
            {
                if (!_resolved) {
                    _resolved = true;
                    _clear = AccessTools.Method(typeof(ItemDescription), "ClearDescription");
                }
                if (_clear == null) {
                    if (!_reported) { _reported = true;
                        Plugin.Log.LogWarning("The item description's clear step is not where it was, so "
                            + "descriptions may still stack when the panel is filled without being hidden first."); }
                    return;
                }
                // Called with no arguments, on the same instance Setup is about to fill.
                _clear.Invoke(__instance, null);
            }
            catch (Exception e) { Plugin.Log.LogError($"Could not clear the item description: {e}"); }
        }
    }
}
