using Unity.Mathematics;

namespace UnholyRites.Spells.Casting
{
    /// <summary>
    /// The committed aim of a cast. The default has no ground point.
    /// </summary>
    public struct CastTarget
    {
        /// <summary>The eye the cast leaves from.</summary>
        public float3 Origin;
        public float3 Direction;

        /// <summary>The aimed ground point; meaningful only when <see cref="HasPoint"/>.</summary>
        public float3 Point;
        public bool HasPoint;

        /// <summary>The point under the caster.</summary>
        public float3 Caster;
    }

    /// <summary>
    /// Where one emission launches from, and its orthonormal basis.
    /// </summary>
    public struct LaunchFrame
    {
        public float3 Origin;
        public float3 Direction;
        public float3 Right;
        public float3 Up;
    }

    /// <summary>
    /// What became of a cast.
    /// </summary>
    public enum CastResult
    {
        Fired,
        NothingToCast,
        NotEnoughMana,
    }
}
