/*
 * Measures the net change a weapon makes to the local player's world resource by reading it before
 * and after ModifyWorldResource, and reports that change to the mana chambers. The prefix filters
 * the call and saves the earlier reading in __state, with -1 meaning the call is not tracked. The
 * postfix acts only on a non-negative saved reading. A drop is reported as ammo taken, together
 * with the current time, and a rise or no change is reported as ammo returned.
 */
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Weapons;
using UnholyRites.Content;
using UnholyRites.Staves;
using UnityEngine;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Reports to the mana chambers how much of a world resource the local player's gun took
    /// or gave back. Staves are left out.
    /// </summary>
    [HarmonyPatch(typeof(EntityStats), nameof(EntityStats.ModifyWorldResource), new[]
    {
        typeof(WorldResource), typeof(int), typeof(object),
    })]
    internal static class BreechChamberPatch
    {
        static void Prefix(EntityStats __instance, WorldResource worldResource, int amount,
            object source, out int __state)
        {
            // -1 is the not-tracked marker, so every early return below leaves the postfix with
            // nothing to do.
            __state = -1;
            try
            {
                if (amount == 0 || worldResource == null) return;
                var weapon = source as Weapon;
                if (weapon == null || weapon.inventoryItem == null) return;
                if (SpellContent.IsStaff(weapon.inventoryItem.itemDefinition)) return;
                if (!IsLocalPlayer(__instance)) return;

                // The reading is taken before the game applies the amount, e.g. 30 here.
                __state = __instance.GetWorldResource(worldResource);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Breech chamber read failed: {e}");
            }
        }

        static void Postfix(EntityStats __instance, WorldResource worldResource, int __state)
        {
            if (__state < 0) return;
            try
            {
                int after = __instance.GetWorldResource(worldResource);
                // The change comes from two real readings rather than from amount, so it reflects
                // what the stats actually did: 30 before and 24 after gives -6, reported as 6
                // taken.
                int change = after - __state;

                // A change of zero still goes to OnAmmoReturned, with 0.
                if (change < 0)
                    ManaChambers.OnAmmoTaken(worldResource.id, -change, Time.time);
                else
                    ManaChambers.OnAmmoReturned(worldResource.id, change);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Breech chamber credit failed: {e}");
            }
        }

        private static bool IsLocalPlayer(EntityStats stats)
        {
            var gm = StaticInstance<GameManager>.Instance;
            // Any null among the stats, the manager or the owner gives false rather than a match.
            return stats != null && gm != null && stats.owner != null && stats.owner == gm.PlayerUnit;
        }
    }
}
