using Unity.Mathematics;

namespace UnholyRites.Spells.Runtime
{
    /// <summary>
    /// How an effect's brightness runs over its life.
    /// </summary>
    public enum IntensityCurve
    {
        /// <summary>Full until 70% of life, then fading to nothing. Effects that set none get it.</summary>
        FadeOut,

        /// <summary>Climbing from dim at birth to brightest at the end.</summary>
        BuildUp,
    }

    /// <summary>
    /// One live spell figure in the runtime table: a projectile, a descent, an anchored zone, a beam
    /// strand or a flash. Pure data, stored in native memory and read by jobs; where it is at any age
    /// comes from <see cref="SpellRuntime.Evaluate"/>.
    /// </summary>
    public struct ActiveEmission
    {
        // Placement and motion.
        public DeliveryKind Delivery;
        public MotionKind Motion;
        public float3 Origin;
        public float3 Direction;
        public float3 Right;
        public float3 Up;
        public float Speed;

        /// <summary>The drop of a descent; for a beam strand, its reach.</summary>
        public float ArrivalHeight;
        public float ArrivalDelay;

        /// <summary>Moved along with the caster.</summary>
        public bool FollowsCaster;

        // Timing.
        public float BirthTime;
        public float Lifetime;
        public float GrowDuration;
        public float TickInterval;
        public float NextTickAge;

        // Look.
        public VoxelPattern Pattern;
        public IntensityCurve Intensity;
        public float3 Color;
        public float3 CoreColor;
        public float Scale;
        public float Power;
        public int VoxelCount;
        public uint Seed;

        /// <summary>Nonzero for the figures of one group, such as the strands of one beam.</summary>
        public int GroupId;
        public int BeamIndex;

        // Hit data.
        public CollisionKind Collision;
        public ElementKind Element;
        public SpellVoice Voice;
        public float Damage;
        public float HitRadius;
        public float ImpactRadius;
        public float Push;
        public MarkKind Mark;
        public float MarkAmount;
        public bool MarkOnce;
        public bool MarkOnly;
        public bool NoReaction;
        public bool Bursts;
        public int Spill;
        public int PierceLeft;
        public int BounceLeft;
        public int HitsLeft;

        /// <summary>Payload table slots; 0 means none.</summary>
        public int HitSlot;
        public int MissSlot;
        public int KillSlot;
        public int KillBudget;

        public bool Raises;
        public bool Consumes;
        public float RaiseAge;
        public bool Raised;
        public bool Spent;
        public bool Pierced;

        // Ownership.
        public uint CastSeed;
        public CastFlags Flags;

        /// <summary>Roster index + 1; 0 means unknown.</summary>
        public int CasterSlot;
        public bool LocalCast;
        public bool SuppressDamage;

        /// <summary>The instance id of a unit this figure passes through.</summary>
        public int IgnoreUnit;

        // Scratch for the runtime's voxel build.
        public int DrawCount;
        public int WriteOffset;
    }

    /// <summary>
    /// One draw group's contiguous slice of the voxel buffer. The default is empty.
    /// </summary>
    public struct VoxelRange
    {
        public int Start;
        public int Count;
    }
}
