/*
 * Scales the walker's computed movement speed by the session's chant move factor while a spell is
 * channelled, and leaves it unchanged otherwise.
 */
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Movement;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Slows the player's walking while a spell is being channelled.
    /// </summary>
    [HarmonyPatch(typeof(ExtendedAdvancedWalkerController), nameof(ExtendedAdvancedWalkerController.GetMovementSpeed))]
    internal static class ChannelMovementPatch
    {
        static void Postfix(ref float __result)
        {
            try
            {
                var session = Plugin.Session;
                if (session == null || !session.IsChannelling) return;

                float factor = session.ChantMoveFactor;
                // The factor is clamped to 0.05..1, so with a factor of 0 a speed of 6 becomes 0.3
                // rather than a stop, and a factor above 1 can never speed the player up.
                if (factor < 0.05f) factor = 0.05f;
                if (factor > 1f)    factor = 1f;

                __result *= factor;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Channel movement adjustment failed: {e}");
            }
        }
    }
}
