using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace UnholyRites.Staves
{
    /// <summary>
    /// The bundle the staff ships beside the plugin, and what it holds.
    /// </summary>
    internal static class StaffAssets
    {
        /// <summary>The bundle file beside the plugin.</summary>
        internal const string FileName = "unholyrites-staff.bundle";

        /// <summary>
        /// Per-staff meshes use this name plus "_" and the key's suffix. For example, a key
        /// "x:longstaff" gives "UnholyRites_Staff_Mesh_longstaff".
        /// </summary>
        private const string MeshName = "UnholyRites_Staff_Mesh";

        /// <summary>
        /// The authored palette. Missing from a bundle built before it was
        /// authored, in which case the staff keeps borrowed colours.
        /// </summary>
        private const string PaletteName = "UnholyRites_Staff_Palette";

        private static AssetBundle _bundle;
        private static bool _attempted;

        /// <summary>
        /// The shared staff's mesh, or null when the bundle is missing or holds
        /// none. Null means the wielded staff borrows the mesh of the staff it
        /// reskins, as before.
        /// </summary>
        internal static Mesh Mesh { get; private set; }

        /// <summary>
        /// The staff a definition wears. Each staff has its own shape, and a
        /// staff bundled before its own mesh existed borrows the shared one.
        /// </summary>
        internal static Mesh MeshFor(string itemKey)
        {
            Mesh mesh;
            // MeshesByKey stays empty until TryLoad succeeds, so before that every key falls back
            // to the shared Mesh, which may be null.
            if (itemKey != null && MeshesByKey.TryGetValue(KeySuffix(itemKey), out mesh)) return mesh;
            return Mesh;
        }

        /// <summary>
        /// The mesh name a staff's bundle entry is expected under. Keyed by the
        /// staff's own item, so adding a staff means adding a mesh rather than
        /// editing the one the others share.
        /// </summary>
        internal static string MeshNameFor(string itemKey)
        {
            return MeshName + "_" + KeySuffix(itemKey);
        }

        /// <summary>
        /// The text after the first colon, or the whole key when it has no colon. The key must not
        /// be null, which is why MeshFor checks first.
        /// </summary>
        private static string KeySuffix(string itemKey)
        {
            int colon = itemKey.IndexOf(':');
            return colon < 0 ? itemKey : itemKey.Substring(colon + 1);
        }

        /// <summary>The authored palette, or null.</summary>
        internal static Texture2D Palette { get; private set; }

        /// <summary>Why the bundle was not used, for the log.</summary>
        internal static string FailureReason { get; private set; }

        /// <summary>
        /// Loads the bundle once. Safe to call every time a staff is built; the
        /// answer never changes in a session.
        /// </summary>
        internal static bool TryLoad()
        {
            // Later calls repeat the first answer. A failed load is never retried, and
            // FailureReason keeps what the first attempt set.
            if (_attempted) return Mesh != null;
            // Set before any work, so an early return still counts as the one attempt.
            _attempted = true;

            string path = ResolvePath();
            if (path == null)
            {
                // ResolvePath may already have said why.
                FailureReason ??= "'" + FileName + "' was not found next to the plugin. " +
                                "Build it from UnityProject (Unholy Rites ▸ Build staff " +
                                "AssetBundle) and copy it into the plugin folder.";
                return false;
            }

            try
            {
                // LoadFromFile can return null instead of throwing, so a thrown error and a null
                // result are both handled.
                _bundle = AssetBundle.LoadFromFile(path);
            }
            catch (Exception error)
            {
                FailureReason = "'" + path + "' could not be opened: " + error.Message;
                return false;
            }
            if (_bundle == null)
            {
                FailureReason = "'" + path + "' was found but did not load. It is most " +
                                "likely built with a different Unity version than the " +
                                "game runs.";
                return false;
            }

            List<string> loaded = new List<string>();
            // A staff with no mesh of its own is skipped. Entries are keyed by suffix, so two
            // staves whose keys share a suffix share one entry, and the later one wins.
            foreach (StaffDefinition staff in StaffDefinitions.All)
            {
                Mesh shaped = _bundle.LoadAsset<Mesh>(MeshNameFor(staff.ItemKey));
                if (shaped == null) continue;
                MeshesByKey[KeySuffix(staff.ItemKey)] = shaped;
                loaded.Add(shaped.name + " (" + shaped.vertexCount + " verts, " +
                           shaped.bounds.size.z.ToString("0.##") + " m long)");
            }
            // The mesh under the shared name answers for anything asked without
            // naming one; without it, the first staff's own mesh does.
            Mesh = _bundle.LoadAsset<Mesh>(MeshName);
            // The fallback follows roster order. Ember is tried first, then LongStaff, and so on.
            if (Mesh == null)
            {
                foreach (StaffDefinition staff in StaffDefinitions.All)
                {
                    Mesh fallback;
                    if (MeshesByKey.TryGetValue(KeySuffix(staff.ItemKey), out fallback))
                    {
                        Mesh = fallback;
                        break;
                    }
                }
            }
            // The palette is optional. Its absence only warns below and never fails the load.
            Palette = _bundle.LoadAsset<Texture2D>(PaletteName);

            // A bundle that opened but holds no usable mesh still counts as a failure.
            if (Mesh == null)
            {
                FailureReason = "'" + path + "' loaded but holds no staff mesh " +
                                "('UnholyRites_Staff_Mesh' or " +
                                "'UnholyRites_Staff_Mesh_<staff>'). Assets found: " +
                                string.Join(", ", _bundle.GetAllAssetNames() ?? new string[0]) + ".";
                return false;
            }

            if (Palette == null)
            {
                Plugin.Log.LogWarning("The staff bundle holds no palette named '" +
                    PaletteName + "', so the staff keeps the colours of the material " +
                    "it borrowed.");
            }
            Plugin.Log.LogInfo("Staff bundle loaded from '" + path + "': " + loaded.Count +
                " staff mesh(es) of their own [" + string.Join("; ", loaded.ToArray()) +
                "], shared mesh '" + Mesh.name + "', palette " +
                (Palette != null ? Palette.width + "x" + Palette.height : "none") + ".");
            return true;
        }

        /// <summary>
        /// Returns null when the folder is unknown or empty, or when the file is not in it.
        /// </summary>
        private static string ResolvePath()
        {
            string directory;
            try
            {
                directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch (Exception error)
            {
                FailureReason = "The plugin folder could not be determined: " + error.Message;
                return null;
            }
            if (string.IsNullOrEmpty(directory)) return null;

            string candidate = Path.Combine(directory, FileName);
            return File.Exists(candidate) ? candidate : null;
        }

        /// <summary>
        /// Keyed by the text after the colon, matching KeySuffix, not by the full item key.
        /// </summary>
        private static readonly Dictionary<string, Mesh> MeshesByKey = new Dictionary<string, Mesh>();
    }
}
