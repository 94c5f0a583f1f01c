using System.Runtime.InteropServices;
using Unity.Mathematics;

namespace UnholyRites
{
    /// <summary>
    /// One drawn voxel. The layout is the GPU stride of the instance buffer, so the field order must
    /// match the shader's and no field may be a bool.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VoxelInstance
    {
        public float3 Position;

        /// <summary>From the effect's centre.</summary>
        public float3 Offset;
        public float3 Color;
        public float3 CoreColor;
        public float Scale;
        public uint Random;
    }
}
