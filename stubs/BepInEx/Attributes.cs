// Stand-in for the BepInEx mod loader: the plug-in attributes and the record of a loaded plug-in.
using System;
using System.Collections.Generic;

namespace BepInEx
{
    /// <summary>Marks a class as a plug-in: its unique id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : new Version(0, 0);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    /// <summary>Another plug-in this one loads after (soft) or cannot load without (hard).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    /// <summary>What the loader knows about one plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        /// <summary>Path of the assembly the plug-in type lives in.</summary>
        public string Location { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        internal Type Type;

        internal static PluginInfo FromType(Type type)
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            return new PluginInfo
            {
                Metadata = metadata,
                Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency)),
                Location = type.Assembly.Location,
                Type = type,
            };
        }

        public override string ToString() => Metadata != null ? Metadata.Name + " " + Metadata.Version : Type?.Name;
    }
}
