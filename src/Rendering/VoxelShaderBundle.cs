using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace UnholyRites.Rendering
{
    /// <summary>
    /// Loads the voxel shader material from the asset bundle that travels with the plugin.
    ///
    /// Returns null when the bundle is missing or will not load, and records why in
    /// <see cref="FailureReason"/>.
    /// </summary>
    internal static class VoxelShaderBundle
    {
        internal const string FileName = "unholyrites-voxel.bundle";

        // The material the builder placed in the bundle.
        private const string MaterialName = "UnholyRites_SpellVoxel";

        // Kept for the life of the session so the material is not collected under the draw pass.
        private static AssetBundle _bundle;
        private static Material _material;
        private static bool _attempted;

        /// <summary>
        /// What went wrong the last time loading failed, in words a player can act on.
        /// Null while no failure has been recorded.
        /// </summary>
        internal static string FailureReason { get; private set; }

        /// <summary>
        /// Returns the shader material, or null if it is not available.
        /// </summary>
        internal static Material Load()
        {
            // Later calls return what the first attempt left, null included. A failed load is
            // never retried, so FailureReason keeps describing that first failure.
            if (_attempted) return _material;
            _attempted = true;

            string path = ResolvePath();
            if (path == null) {
                // ResolvePath may already have said why.
                FailureReason ??= "'" + FileName + "' was not found next to the plugin. "
                    + "Build it from UnityProject and copy it into the plugin folder.";
                return null;
            }

            try {
                // Unity can return null here instead of throwing, so both the catch and the null
                // check below are needed.
                _bundle = AssetBundle.LoadFromFile(path);
            } catch (Exception e) {
                FailureReason = "'" + path + "' could not be opened: " + e.Message;
                return null;
            }
            if (_bundle == null) {
                FailureReason = "'" + path + "' was found but did not load. It is most likely built "
                    + "with a different Unity version than the game runs.";
                return null;
            }

            _material = _bundle.LoadAsset<Material>(MaterialName);
            if (_material == null) {
                // Fall back to the first material if the name changed.
                Material[] all = _bundle.LoadAllAssets<Material>();
                if (all != null && all.Length > 0) {
                    // Which material comes first is up to the bundle. Its name is logged so the
                    // mismatch can be found.
                    _material = all[0];
                    Plugin.Log.LogWarning("Voxel bundle holds no material named '" + MaterialName + "'; "
                        + "using '" + _material.name + "' instead. Rename it in the builder to match.");
                }
                else {
                    FailureReason = "'" + path + "' loaded but holds no material. "
                        + "Assets found: " + string.Join(", ", _bundle.GetAllAssetNames() ?? new string[0]) + ".";
                    return null;
                }
            }
            // Unity swaps a shader that fails to load for its internal error shader instead of
            // leaving it null, so the name is checked too.
            if (_material.shader == null || _material.shader.name == "Hidden/InternalErrorShader") {
                FailureReason = "'" + path + "' loaded but its shader did not. The bundle must be built "
                    + "with the same Unity and URP versions the game uses.";
                // Cleared so this and every later call return null. The bundle itself stays
                // loaded.
                _material = null;
                return null;
            }

            Plugin.Log.LogInfo("Voxel bundle loaded from '" + path + "': material '" + _material.name
                + "', shader '" + _material.shader.name + "'.");
            return _material;
        }

        /// <summary>
        /// Looks next to the plugin, because that is where a bundle travels with its mod.
        /// </summary>
        private static string ResolvePath()
        {
            string folder;
            try {
                folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch (Exception e) {
                FailureReason = "The plugin folder could not be determined: " + e.Message;
                return null;
            }
            // An assembly loaded from memory has an empty Location. Load reports that as the file
            // not being found.
            if (string.IsNullOrEmpty(folder)) return null;

            string path = Path.Combine(folder, FileName);
            return File.Exists(path) ? path : null;
        }
    }
}
