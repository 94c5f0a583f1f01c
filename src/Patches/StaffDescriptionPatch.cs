/*
 * Hides gun-specific rows from a staff's item description. The Setup prefix, run first, sets the
 * shared Describing flag when the item is a staff, and Setup's finalizer clears it whether Setup
 * finished or threw. While the flag is set, AddAmmoType and AddDurability are skipped.
 * AddAttribute is also skipped for a row whose key matches the cached type, damage, magazine or
 * spread label, or whose value matches the RPM label. Outside Setup all three methods run as
 * usual.
 */
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI.ItemDescription;
using System;
using System.Reflection;
using UnholyRites.Content;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Leaves a gun's own stat rows, ammunition type and durability out of a spell staff's
    /// description.
    /// </summary>
    [HarmonyPatch(typeof(ItemDescription), nameof(ItemDescription.AddAttribute))]
    internal static class StaffDescriptionAttributePatch
    {
        static bool Prefix(string key, string value)
        {
            // The row is kept when no staff is being described or when it is not a weapon stat,
            // and it is shown on error.
            try { return !StaffDescription.Describing || !StaffDescription.IsWeaponStat(key, value); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Staff description row check failed: {e}");
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(ItemDescription), nameof(ItemDescription.AddAmmoType))]
    internal static class StaffDescriptionAmmoPatch
    {
        static bool Prefix() { return !StaffDescription.Describing; }
    }

    [HarmonyPatch(typeof(ItemDescription), nameof(ItemDescription.AddDurability))]
    internal static class StaffDescriptionDurabilityPatch
    {
        static bool Prefix() { return !StaffDescription.Describing; }
    }

    /// <summary>
    /// Whether the description being set up is a staff's, and which rows are a gun's own stats.
    /// </summary>
    internal static class StaffDescription
    {
        /// <summary>
        /// Written by the Setup scope patch and read by the three row patches.
        /// </summary>
        internal static bool Describing;

        internal static bool IsWeaponStat(string key, string value)
        {
            // Read as a static field with a null target; a missing field or an empty cache means
            // no row counts as a weapon stat.
            object texts = TextsField?.GetValue(null);
            if (texts == null) return false;

            var t = Traverse.Create(texts);
            // The RPM label is compared with the row's value, and the other four labels with its
            // key.
            return Matches(key, t.Field("Label_Type").GetValue<string>())
                || Matches(key, t.Field("Label_Damage").GetValue<string>())
                || Matches(key, t.Field("Label_MagSize").GetValue<string>())
                || Matches(key, t.Field("Label_Spread").GetValue<string>())
                || Matches(value, t.Field("Label_RPM").GetValue<string>());
        }

        private static bool Matches(string a, string b)
        {
            // Null or empty strings never match, so an unfilled label cannot hide a row with an
            // empty key.
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && a == b;
        }

        private static readonly FieldInfo TextsField
            = AccessTools.Field(typeof(ItemDescription), "localizedTextsCache");
    }

    [HarmonyPatch(typeof(ItemDescription), nameof(ItemDescription.Setup), new[] { typeof(InventoryItem) })]
    internal static class StaffDescriptionScopePatch
    {
        // Ahead of the other Setup prefixes.
        [HarmonyPriority(Priority.First)]
        static void Prefix(InventoryItem inventoryItem)
        {
            try
            {
                // A null or non-staff item sets false, so a flag left from an earlier call does
                // not carry over.
                StaffDescription.Describing = inventoryItem != null
                    && SpellContent.IsStaff(inventoryItem.itemDefinition);
            }
            catch (Exception e)
            {
                // Cleared on error so that no rows are hidden.
                StaffDescription.Describing = false;
                Plugin.Log.LogError($"Could not tell whether a description is a staff's: {e}");
            }
        }

        // Runs after Setup whether or not it threw, and returning the exception unchanged lets it
        // propagate as before.
        static Exception Finalizer(Exception __exception)
        {
            StaffDescription.Describing = false;
            return __exception;
        }
    }
}
