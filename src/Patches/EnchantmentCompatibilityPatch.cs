/*
 * Takes over the game's enchantment compatibility answer whenever the item is a staff or the
 * enchantment is a spell. A staff with a non-spell, or a spell on a non-staff, is refused. A
 * staff-spell pair fits while the staff holds fewer enchantments than its definition's slot count,
 * and a staff with hand slots refuses a second segment spell. Ordinary items with ordinary
 * enchantments fall through to the game's own check.
 */
using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using UnholyRites.Content;
using UnholyRites.Spells;
using UnholyRites.Staves;

namespace UnholyRites.Patches
{
    /// <summary>
    /// The one rule: a staff carries spells, and only spells, up to its own slot budget.
    /// A staff with hand slots takes at most one segment spell.
    /// </summary>
    [HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.IsEnchantmentCompatible),
        new[] { typeof(EnchantmentDefinition) })]
    internal static class EnchantmentCompatibilityPatch
    {
        static bool Prefix(InventoryItem __instance, EnchantmentDefinition enchantment, ref bool __result)
        {
            try
            {
                if (enchantment == null) return true;
                bool staff = SpellContent.IsStaff(__instance.itemDefinition);
                bool spell = SpellContent.IsSpellEnchantment(enchantment);
                if (!staff && !spell) return true;

                // Here exactly one of the two holds: a staff offered a non-spell, or a spell
                // offered to a non-staff.
                if (staff != spell) { __result = false; return false; }   // never proceeds to the vanilla weapon-type check

                StaffDefinition definition = StaffDefinitions.Of(__instance);
                // Slots 3 with 2 held fits; with 3 held it is refused.
                bool fits = __instance.enchantments.Count < definition.Slots;
                // Only a staff whose definition has hand slots applies the one-segment limit.
                if (definition.HandSlots > 0 && IsDivider(enchantment) && HoldsDivider(__instance))
                    fits = false;

                __result = fits;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Enchantment compatibility check failed: {e}");
                // On any error the game's own check decides.
                return true;
            }
        }

        private static bool HoldsDivider(InventoryItem staff)
        {
            for (int i = 0; i < staff.enchantments.Count; i++)
                if (staff.enchantments[i] != null && IsDivider(staff.enchantments[i]))
                    return true;
            return false;
        }

        private static bool IsDivider(EnchantmentDefinition enchantment)
        {
            // False when the enchantment is not a spell, its key is not in the catalog, or its
            // category is not Segment.
            return SpellContent.TryGetSpell(enchantment, out SpellKey key)
                && ContentBootstrap.Catalog.TryGet(key, out SpellDefinition def)
                && def != null && def.Category == SpellCategory.Segment;
        }
    }
}
