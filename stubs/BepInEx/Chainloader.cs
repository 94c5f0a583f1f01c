// Stand-in for the BepInEx mod loader: the chainloader that orders, creates and records plug-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Loads plug-ins in dependency order, one GameObject each, and records them by GUID.
    /// </summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Every plug-in loaded so far, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The plug-in being created; its constructor reads this.</summary>
        internal static PluginInfo Loading;

        /// <summary>The game folder under which "BepInEx/config" lies.</summary>
        internal static string ConfigRoot = ".";

        /// <summary>
        /// Stand-in only: loads the given plug-in types as the chainloader would. A plug-in loads
        /// after every dependency that is present; one whose hard dependency is missing or failed is
        /// refused. Each gets its configuration at &lt;configRoot&gt;/BepInEx/config/&lt;GUID&gt;.cfg, a
        /// logger named after the plug-in, and a GameObject of its own on which Awake runs at once.
        /// </summary>
        public static void Load(string configRoot, params Type[] pluginTypes)
        {
            ConfigRoot = string.IsNullOrEmpty(configRoot) ? "." : configRoot;

            var pending = new Dictionary<string, PluginInfo>();
            foreach (Type type in pluginTypes)
            {
                PluginInfo info = PluginInfo.FromType(type);
                if (info.Metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract)
                {
                    Log.LogWarning("Skipping type " + type.FullName + ": it is not a plug-in with a BepInPlugin attribute.");
                    continue;
                }
                if (PluginInfos.ContainsKey(info.Metadata.GUID) || pending.ContainsKey(info.Metadata.GUID))
                {
                    Log.LogWarning("Skipping [" + info + "] because a plug-in with GUID " + info.Metadata.GUID + " is already loaded.");
                    continue;
                }
                pending.Add(info.Metadata.GUID, info);
            }

            // Repeatedly take every plug-in whose present dependencies are all loaded.
            while (pending.Count > 0)
            {
                PluginInfo next = pending.Values.FirstOrDefault(p => p.Dependencies.All(d => !pending.ContainsKey(d.DependencyGUID)));
                if (next == null)
                {
                    foreach (PluginInfo stuck in pending.Values)
                    {
                        Log.LogError("Could not load [" + stuck + "] because its dependencies form a cycle.");
                    }
                    break;
                }
                pending.Remove(next.Metadata.GUID);

                string[] missing = next.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                                && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID)
                    .ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError("Could not load [" + next + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }

                Create(next);
            }
        }

        private static void Create(PluginInfo info)
        {
            Log.LogInfo("Loading [" + info + "]");
            PluginInfos[info.Metadata.GUID] = info;
            Loading = info;
            try
            {
                var holder = new GameObject(info.Metadata.GUID);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                MethodInfo add = typeof(GameObject).GetMethods()
                    .First(m => m.Name == nameof(GameObject.AddComponent) && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)
                    .MakeGenericMethod(info.Type);
                info.Instance = (BaseUnityPlugin)add.Invoke(holder, null);
            }
            catch (Exception ex)
            {
                PluginInfos.Remove(info.Metadata.GUID);
                Exception cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Log.LogError("Error loading [" + info + "]: " + cause);
            }
            finally
            {
                Loading = null;
            }
        }
    }
}
