using System;
using System.Reflection;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using UnholyRites.Localization;

namespace UnholyRites.Patches
{
    /// <summary>
    /// Puts every string this mod brought to the game's localisation service.
    ///
    /// The strings are registered once, when the game's language loading routine has run
    /// to its end.
    /// </summary>
    internal static class LanguageSourcesLoadedPatch
    {
        private static bool _fired;

        internal static bool Apply(Harmony harmony)
        {
            // LoadLanguage is an iterator. Its work runs in the enumerator's MoveNext, which is
            // what gets patched.
            MethodBase source = AccessTools.EnumeratorMoveNext(
                AccessTools.Method(typeof(AsyncAssetLoading), nameof(AsyncAssetLoading.LoadLanguage)));
            if (source == null)
            {
                Plugin.Log.LogError("AsyncAssetLoading.LoadLanguage was not found; names will stay in English.");
                return false;
            }

            harmony.Patch(source, postfix: new HarmonyMethod(typeof(LanguageSourcesLoadedPatch), nameof(Postfix)));
            return true;
        }

        private static void Postfix(bool __result)
        {
            // MoveNext returns false only once the routine has finished, so registration waits for
            // the end. _fired keeps a later load from registering again.
            if (__result || _fired) return;
            _fired = true;
            try { SpellLocalization.Register(); }
            catch (Exception e) { Plugin.Log.LogError($"Localization was not registered: {e}"); }
        }
    }
}
