/*
 * Intercepts ThrowableWeapon.Throw for the item whose key is the stake key. Instead of a throw, it
 * traces forward from the main camera up to the stake's reach, takes the point CastTrace.Below
 * finds from the trace's end, plants the stake there in the session and consumes the item. Any
 * other throwable, a weapon currently ignoring throws, no main camera or no session falls through
 * to the normal throw.
 */
using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Weapons;
using UnholyRites.Combat;
using UnholyRites.Content;
using UnityEngine;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Lets the throw key set a planted ward instead of the knife.
    /// </summary>
    [HarmonyPatch(typeof(ThrowableWeapon), nameof(ThrowableWeapon.Throw))]
    internal static class SigilStakePatch
    {
        /// <summary>
        /// Reads the private ignoreThrowing flag through a field reference built once.
        /// </summary>
        private static readonly AccessTools.FieldRef<ThrowableWeapon, bool> IgnoreThrowing
            = AccessTools.FieldRefAccess<ThrowableWeapon, bool>("ignoreThrowing");

        static bool Prefix(ThrowableWeapon __instance)
        {
            try
            {
                if (__instance == null || __instance.inventoryItem == null
                    || SpellContent.ItemKeyOf(__instance.inventoryItem.itemDefinition)
                       != SpellContent.StakeKey
                    || IgnoreThrowing(__instance))
                    return true;

                var cam = Camera.main;
                var session = Plugin.Session;
                if (cam == null || session == null) return true;

                Transform t = cam.transform;
                // limit receives the point at which the forward trace ends.
                CastTrace.Forward(t.position, t.forward, SigilStake.Reach, SpellSession.LocalPlayer, out Vector3 limit);
                Vector3 where = CastTrace.Below(limit, 40f, limit);
                session.PlantStake(where);
                // The item is used up here, and returning false skips the original Throw, so no
                // knife leaves the hand.
                __instance.ConsumeWithoutThrowing();
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Sigil stake throw failed: {e}");
                // On any error the normal throw runs.
                return true;
            }
        }
    }
}
