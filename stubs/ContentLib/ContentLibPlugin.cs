// Stand-in for the content library plug-in: the plug-in itself, which other mods hard-depend on.
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// The library as a plug-in. Mods declare their content in their own Awake, after this one has
    /// loaded; the manifest is sealed later, when a save is loaded.
    /// </summary>
    [BepInPlugin(Guid, "Content Library", "1.0.0")]
    public sealed class ContentLibPlugin : BaseUnityPlugin
    {
        public const string Guid = "branedor.sulfur.contentlib";

        private void Awake()
        {
            ContentLog.Source = Logger;
            new Harmony(Guid).PatchAll(typeof(ContentLibPlugin).Assembly);
            Logger.LogInfo("Ready for declarations; content is built when a save is loaded.");
        }
    }

    /// <summary>Loading a save is the first thing that needs the content: it seals the manifest.</summary>
    [HarmonyPatch(typeof(SulfurSaveState), nameof(SulfurSaveState.Load))]
    internal static class SaveLoadedPatch
    {
        private static void Postfix()
        {
            ContentManifest.Seal();
        }
    }

    /// <summary>The library's log: the plug-in's logger once it has loaded.</summary>
    internal static class ContentLog
    {
        internal static ManualLogSource Source = new ManualLogSource("Content Library");

        internal static void Info(string message) => Source.LogInfo(message);

        internal static void Warning(string message) => Source.LogWarning(message);

        internal static void Error(string message) => Source.LogError(message);
    }

    /// <summary>Content keys have the form "owner.mod:name", in lower case.</summary>
    internal static class ContentKey
    {
        internal static bool IsWellFormed(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            int colon = key.IndexOf(':');
            if (colon <= 0 || colon == key.Length - 1 || key.IndexOf(':', colon + 1) >= 0
                || key.Substring(0, colon).IndexOf('.') <= 0)
            {
                return false;
            }
            foreach (char c in key)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '.' || c == '-' || c == ':'))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
