using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.DataStorage;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using UnholyRites;

namespace UnholyRites.Content
{
    /// <summary>
    /// The game's own information dialogs, lent to two moments: the first staff in hand while the
    /// inventory is open, and the first inscription of a spell onto a staff.
    ///
    /// <para><b>Shown once.</b> <c>INFORMATION_DIALOGS_SHOWN</c> is the game's own record of which
    /// dialogs have been shown in this save.</para>
    /// </summary>
    internal static class FirstTimeHints
    {
        /// <summary>Dialog keys. Do not rename one: it is what the save records as shown.</summary>
        internal const string StaffKey = "UnholyRites_Staff";
        internal const string OrderKey = "UnholyRites_Order";

        internal const string TermPrefix = "TutorialHints/";

        /// <summary>
        /// True while the inventory screen is shown, which is the only place the notes are offered.
        /// </summary>
        private static bool _inventoryOpen;

        internal static void OnInventoryState(UIState state)
        {
            // Every state change overwrites this, so leaving the inventory stops OnInscribed from
            // showing the order note.
            _inventoryOpen = state == UIState.Inventory;
            if (_inventoryOpen && CarriesStaff())
            {
                ShowOnce(StaffKey);
            }
        }

        internal static void OnInscribed(InventoryItem item, ItemDefinition scroll)
        {
            // The scroll must be one of this mod's items (ItemKeyOf not null); vanilla
            // enchantments put on a staff show nothing.
            if (_inventoryOpen && item != null && SpellContent.IsStaff(item.itemDefinition) &&
                scroll != null && SpellContent.ItemKeyOf(scroll) != null)
            {
                ShowOnce(OrderKey);
            }
        }

        private static bool CarriesStaff()
        {
            GameManager gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.EquipmentManager == null || gm.EquipmentManager.EquippedItems == null)
            {
                return false;
            }

            // Any equipped slot counts, not only the hand.
            foreach (InventoryItem held in gm.EquipmentManager.EquippedItems.Values)
            {
                if (held != null && SpellContent.IsStaff(held.itemDefinition))
                {
                    return true;
                }
            }

            return false;
        }

        private static void ShowOnce(string key)
        {
            SulfurSaveState state = SulfurSaveState.active;
            UIManager ui = StaticInstance<UIManager>.Instance;
            // Nothing is shown without a save, a UI or the shown list. This code never adds the
            // key to that list itself.
            if (state == null || ui == null || state.INFORMATION_DIALOGS_SHOWN == null ||
                state.INFORMATION_DIALOGS_SHOWN.Contains(key))
            {
                return;
            }

            ui.ShowInformationDialog(key);
        }
    }

    /// <summary>
    /// Postfix runs after SetState; Harmony binds the "state" argument by its parameter name, so
    /// that name must match the patched method.
    /// </summary>
    [HarmonyPatch(typeof(InventoryUI), "SetState")]
    internal static class FirstTimeHintsInventoryPatch
    {
        private static void Postfix(UIState state)
        {
            // Keeps a failure in the note from propagating into the game's SetState call.
            try
            {
                FirstTimeHints.OnInventoryState(state);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"A first-time note was not shown: {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(InventoryItem), "AddEnchantment")]
    internal static class FirstTimeHintsInscribePatch
    {
        /// <summary>
        /// __instance and enchantmentItem are bound by name, so they must keep these exact
        /// spellings.
        /// </summary>
        private static void Postfix(InventoryItem __instance, ItemDefinition enchantmentItem)
        {
            try
            {
                FirstTimeHints.OnInscribed(__instance, enchantmentItem);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"A first-time note was not shown: {e.Message}");
            }
        }
    }
}
