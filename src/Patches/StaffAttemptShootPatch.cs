using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Keeps the game's fire pipeline away from a spell staff: <c>AttemptShoot</c> is skipped
    /// for any weapon that is a staff.
    /// </summary>
    [HarmonyPatch(typeof(Weapon), nameof(Weapon.AttemptShoot))]
    internal static class StaffAttemptShootPatch
    {
        static bool Prefix(Weapon __instance)
        {
            // False skips AttemptShoot entirely for a staff. On error the shot goes through
            // vanilla.
            try { return !Staves.HeldStaff.IsStaff(__instance); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Staff fire check failed: {e}");
                return true;
            }
        }
    }
}
