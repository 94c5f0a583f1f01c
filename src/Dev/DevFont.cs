using HarmonyLib;
using PerfectRandom.Sulfur.Gameplay;
using UnholyRites.Spells.Casting;
using UnityEngine;

namespace UnholyRites.Dev
{
    /// <summary>
    /// The developer panels' own typeface: the first CJK font the system has, loaded as a
    /// dynamic font so that the panels' labels can show Chinese text.
    /// A machine with no such font keeps the panels and loses only the text.
    /// </summary>
    internal static class DevFont
    {
        private static Font _typeface;
        /// <summary>
        /// Set before the search, so a failed search is not repeated and null stays the answer.
        /// </summary>
        private static bool _resolved;

        internal static Font Typeface()
        {
            if (_resolved)
            {
                return _typeface;
            }
            _resolved = true;

            // Tried in order, and each name is checked against the OS rather than assumed.
            var names = new[]
            {
                "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "SimSun",
                "Noto Sans CJK SC", "Arial Unicode MS",
            };

            for (var i = 0; i < names.Length; i++)
            {
                try
                {
                    // A name the OS lacks still gives a font, with a fallback face, so it is skipped.
                    if (System.Array.IndexOf(Font.GetOSInstalledFontNames(), names[i]) < 0)
                    {
                        continue;
                    }
                    var font = Font.CreateDynamicFontFromOSFont(names[i], 14);
                    // A null result moves on to the next name.
                    if (font != null)
                    {
                        _typeface = font;
                        Plugin.Log.LogInfo($"Development panels are using the '{names[i]}' font.");
                        return _typeface;
                    }
                }
                catch (System.Exception)
                {
                    // A failure on one name says nothing about the rest.
                }
            }

            // Logged once, since later calls return the cached result.
            Plugin.Log.LogWarning("No CJK font was found, so the development panels' labels will not render. "
                                + "Everything still works; only the text is missing.");
            return null;
        }
    }
}
