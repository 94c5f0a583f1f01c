using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Combat;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Banks crusader damage dealt through a weapon, and holds crusader damage back while
    /// spell damage is being dealt indirectly.
    /// </summary>
    [HarmonyPatch(typeof(AttributeEffect), nameof(AttributeEffect.DealCrusaderDamage))]
    internal static class CrusaderEchoPatch
    {
        static bool Prefix(Unit unit, float damage, DamageSourceData sourceData)
        {
            try
            {
                // Damage that came from the crusader effect itself is not banked again. Neither is
                // damage with no weapon behind it.
                if (sourceData.sourceEffect != EntityAttributes.CrusaderDamage && sourceData.sourceWeapon != null)
                    NailLedger.Bank(unit, damage);

                // False skips the game's crusader damage while any indirect spell damage is open.
                // Banking above happens either way.
                return SpellDamageScope.Indirect <= 0;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Crusader echo check failed: {e}");
                return true;
            }
        }
    }
}
