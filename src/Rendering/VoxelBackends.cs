using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace UnholyRites.Rendering;

/// <summary>
/// Which render path <see cref="VoxelRenderProbe"/> measures.
/// </summary>
/// <remarks>
/// Backends are interchangeable: same instance buffer, same fill. Only the draw call differs,
/// so the numbers they produce compare like for like.
/// </remarks>
internal static class VoxelBackends
{
    internal const string StandIn = "standin";
    internal const string Custom = "custom";

    internal static string Normalise(string value)
    {
        var name = (value ?? string.Empty).Trim().ToLowerInvariant();
        return name.Length == 0 ? StandIn : name;
    }

    internal static ISpellVoxelBackend Create(string requested)
    {
        switch (requested)
        {
            case Custom: return new VoxelShaderBackend();
            case StandIn: return new ProjectileMaterialBackend();
            default:
                Plugin.Log.LogWarning(
                    "Unknown voxel backend '" + requested + "'; using the stand-in. " +
                    "Valid values are 'standin' and 'custom'.");
                return new ProjectileMaterialBackend();
        }
    }
}
