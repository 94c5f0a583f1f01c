/*
 * Brackets Unit.ReceiveDamage for the player unit. The prefix stores the player's health before
 * the hit in __state, and the postfix passes the difference from the health afterwards to
 * PenitentRobe.OnStruck, with the damage source and the time. For other units, or when the manager
 * or stats are missing, __state stays -1 and the postfix returns at once.
 */
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Staves;
using UnityEngine;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Measures how much a blow took from the player, so the hit can be answered. Every body
    /// that can be hit routes its damage through this one method.
    /// </summary>
    [HarmonyPatch(typeof(Unit), nameof(Unit.ReceiveDamage), new[] {
        typeof(float), typeof(DamageSourceData),
        typeof(PerfectRandom.Sulfur.Core.Hitmesh.Data), typeof(Vector3?),
    })]
    internal static class PenitentRobePatch
    {
        static void Prefix(Unit __instance, out float __state)
        {
            // -1 is the skip marker, and any exception in the read also resets to it.
            __state = -1f;
            try
            {
                var gm = StaticInstance<GameManager>.Instance;
                if (gm != null && __instance != null && __instance == gm.PlayerUnit && __instance.Stats != null)
                    __state = __instance.Stats.GetStatus(EntityAttributes.Health);
            }
            catch (System.Exception) { __state = -1f; }
        }

        static void Postfix(Unit __instance, DamageSourceData sourceData, float __state)
        {
            if (__state < 0f || __instance == null || __instance.Stats == null) return;
            try
            {
                // 100 before and 82 after gives 18; a hit that changes nothing gives 0, and health
                // that rose during the call gives a negative value, all passed on as they are.
                float taken = __state - __instance.Stats.GetStatus(EntityAttributes.Health);
                PenitentRobe.OnStruck(__instance, taken, in sourceData, Time.time);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Penitent robe failed: " + e.Message);
            }
        }
    }
}
