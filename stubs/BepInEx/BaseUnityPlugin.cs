// Stand-in for the BepInEx mod loader: the base class of every plug-in.
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// A plug-in component. Its logger and configuration are made in the constructor, so they are
    /// ready when Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // The chainloader names the plug-in it is creating; a plug-in added by hand is
            // described from its own attributes.
            PluginInfo info = Chainloader.Loading;
            if (info == null || info.Type != GetType())
            {
                info = PluginInfo.FromType(GetType());
            }
            Info = info;
            string guid = info.Metadata != null ? info.Metadata.GUID : GetType().FullName;
            Logger = new ManualLogSource(info.Metadata != null ? info.Metadata.Name : GetType().Name);
            Config = new ConfigFile(
                Path.Combine(Chainloader.ConfigRoot, "BepInEx", "config", guid + ".cfg"), false, info.Metadata);
        }

        public PluginInfo Info { get; }

        public ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
