using System;
using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Gameplay;
using UnholyRites.Content;
using UnityEngine.UI;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Removes spell scrolls from the actual reroll combination, and turns the confirm button
    /// off when nothing is left to reroll.
    /// </summary>
    [HarmonyPatch(typeof(OilRerollStation), nameof(OilRerollStation.UpdateCombination))]
    internal static class RerollCombinationPatch
    {
        static void Postfix(List<InventoryItem> ___itemsToReroll, Button ___rerollConfirmButton)
        {
            try
            {
                if (___itemsToReroll == null) return;

                // Runs after vanilla has built the list, so scrolls are removed from what will
                // actually be rerolled.
                int removed = ___itemsToReroll.RemoveAll(item =>
                    item != null && SpellContent.IsSpellScroll(item.itemDefinition));

                // Only when removing scrolls emptied the list. A list that was empty already keeps
                // vanilla's button state.
                if (removed > 0
                    && ___itemsToReroll.Count == 0
                    && ___rerollConfirmButton != null)
                {
                    // Match vanilla's "valid combination means interactable" rule after
                    // any scroll has been deleted from the final list.
                    ___rerollConfirmButton.interactable = false;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Reroll combination filter failed: {e}");
            }
        }
    }
}
