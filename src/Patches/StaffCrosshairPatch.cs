using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Weapons;
using UnholyRites.Staves;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Shows the crosshair while a staff is in hand, whatever the item's own setting says.
    ///
    /// Done in the HUD refresh's own reading of the setting rather than by changing it, so the
    /// definition is never overwritten.
    /// </summary>
    [HarmonyPatch(typeof(PerfectRandom.Sulfur.Gameplay.PlayerHUD), nameof(PerfectRandom.Sulfur.Gameplay.PlayerHUD.ManualUpdate))]
    internal static class StaffCrosshairPatch
    {
        private static readonly FieldInfo ShowCrosshair
            = AccessTools.Field(typeof(ItemDefinition), nameof(ItemDefinition.showCrosshair));

        private static readonly MethodInfo ShowsMethod
            = AccessTools.Method(typeof(StaffCrosshairPatch), nameof(Shows));

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int rewritten = 0;
            for (int i = 0; i < code.Count; i++)
            {
                // Each read of the field becomes a call to Shows. Both take the definition and
                // leave a bool, so the stack is unchanged.
                if (code[i].opcode == OpCodes.Ldfld && Equals(code[i].operand, ShowCrosshair))
                {
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = ShowsMethod;
                    rewritten++;
                }
            }

            // Exactly one read is expected. Any other count still rewrites every read found, but
            // is warned about.
            if (rewritten != 1)
                Plugin.Log.LogWarning($"The HUD's crosshair check was not where it was expected ({rewritten} reads of "
                    + $"{nameof(ItemDefinition.showCrosshair)}); a staff on a body without a crosshair will show none.");

            return code;
        }

        /// <summary>
        /// Vanilla's answer, or a staff being held.
        /// </summary>
        private static bool Shows(ItemDefinition definition)
        {
            // For items that already show a crosshair, the item's own setting stands.
            if (definition.showCrosshair) return true;

            var weapon = HeldStaff.Weapon;
            // Forced on only for the definition of the staff held right now.
            return weapon != null && weapon.ItemDefinition == definition;
        }
    }
}
