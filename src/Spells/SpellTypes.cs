namespace UnholyRites.Spells;

/// <summary>
/// A read-only lookup of spells by key, so the compiler does not depend on the concrete catalog.
/// </summary>
public interface ISpellSource
{
    bool TryGet(SpellKey key, out SpellDefinition definition);
}

/// <summary>
/// What an effect is and how it looks. Set per spell in the catalog and changed only on copies
/// by the compiler. Free of Unity types, like <see cref="SpellDefinition"/>.
/// </summary>
public struct ProjectileArchetype
{
    public ElementKind Element;
    public MotionKind Motion;
    public CollisionKind Collision;
    public VisualKind Visual;
    public VoxelPattern Pattern;
    public SpellVoice Voice;
    public float Damage;
    public float Speed;
    public float Scale;
    public float Lifetime;

    /// <summary>Seconds between the hits of a lingering zone or a beam; 0 hits once.</summary>
    public float TickInterval;

    public MarkKind Mark;
    public float MarkAmount;

    /// <summary>Only marks; deals no damage.</summary>
    public bool MarkOnly;

    /// <summary>Pools of liquid left where it lands.</summary>
    public int Spill;

    public bool Bursts;

    /// <summary>Held as a beam for as long as the trigger is.</summary>
    public bool Channelled;

    /// <summary>How far a beam reaches.</summary>
    public float Reach;

    /// <summary>Placed at the caster rather than at the aim.</summary>
    public bool AtCaster;

    /// <summary>
    /// Survives only when fired forward by the carrier phase, unchannelled and not multiplied.
    /// </summary>
    public bool Alone;

    /// <summary>How strongly the caster is shown a flash; 0 for none.</summary>
    public float FlashesCaster;
}

/// <summary>
/// How an effect reaches its target. The default travels forward.
/// </summary>
public struct DeliverySpec
{
    public DeliveryKind Kind;
    public float ArrivalDelay;
    public float ArrivalHeight;
}

/// <summary>
/// The parameters of a modifier spell; spells of other categories carry the default.
/// </summary>
public struct TransformSpec
{
    public TransformKind Kind;

    /// <summary>A value of 0 or less counts as 1.</summary>
    public float CostMultiplier;

    public float DamageMultiplier;
    public float ScaleMultiplier;
    public float SpeedMultiplier;
    public int MultiplyFactor;

    /// <summary>The sign says push (positive) or pull (negative).</summary>
    public int Push;

    public SpellKey ConvertTarget;
    public FormationKind Formation;
    public DeliveryKind Delivery;
    public float ArrivalDelay;
    public float ArrivalHeight;
    public float RaiseDelay;
    public bool SparesBeams;
    public bool Stand;
}

/// <summary>
/// A trigger spell's parameters: which branch it opens, or Otherwise for "else".
/// </summary>
public struct PayloadSpec
{
    public PayloadTrigger Trigger;
    public bool Otherwise;
    public float CostMultiplier;
}

/// <summary>
/// One compiled effect of a cast plan. Payload slots are 1-based; 0 means none.
/// </summary>
public struct Emission
{
    public SpellKey Source;
    public ProjectileArchetype Archetype;
    public DeliverySpec Delivery;
    public FormationKind Formation;
    public int FormationIndex;
    public int FormationCount;

    /// <summary>The emission's own cost.</summary>
    public float Cost;

    /// <summary>The cost of the payloads it carries.</summary>
    public float Carried;

    public int HitSlot;
    public int Hits;
    public int MissSlot;
    public int KillSlot;
    public int Kills;
    public int Pierces;
    public int Bounces;
    public float Push;
    public bool Raises;
    public float RaiseDelay;
    public bool Consumes;
}

/// <summary>
/// One element and mark reaction rule. The default is no rule.
/// </summary>
public struct Reaction
{
    public ElementKind Trigger;
    public MarkKind Consumes;

    /// <summary>The least amount of the mark that reacts.</summary>
    public float Threshold;

    public ReactionEffect Effect;
    public ElementKind DamageAs;
    public float MaxPoints;

    /// <summary>The mark is not consumed.</summary>
    public bool LeavesMark;

    public MarkKind OnlyIfTargetLacks;
    public bool ReachesTheDead;
    public bool NotInWater;
    public bool OncePerCast;

    public MarkKind Produces;
    public float ProducePerPoint;
    public float MaxProduced;
    public int Puddles;

    public int ChainHops;
    public float ChainRange;
    public float ChainFalloff;

    public float DamagePerPoint;
    public float BaseRadius;
    public float RadiusPerPoint;
    public float MaxRadius;

    public float LiquidReach;
    public float LiquidBurn;
    public float LiquidBurnTime;
    public float LiquidBurnRadius;
}
