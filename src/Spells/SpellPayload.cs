using System.Collections.Generic;

namespace UnholyRites.Spells;

public enum PayloadTrigger
{
    OnHit,
    OnMiss,
    OnKill,
}

public sealed class PayloadPlan
{
    public PayloadPlan(PayloadTrigger trigger, List<Emission> emissions, float chargedCost, int depth = 1)
    {
        Trigger = trigger;
        Emissions = emissions;
        ChargedCost = chargedCost;
        // Defaults to 1, the first shot in the chain.
        Depth = depth;
    }

    /// <summary>
    /// How much cast the payload consumed to be carried into its trigger.
    /// </summary>
    public float ChargedCost { get; }

    public PayloadTrigger Trigger { get; }
    public IReadOnlyList<Emission> Emissions { get; }

    /// <summary>
    /// The trigger says WHEN; this says WHICH shot in the chain the payload
    /// fires on.
    /// </summary>
    public int Depth { get; }

    public int EmissionCount => Emissions.Count;
}

/// <summary>
/// The readable cast. Every list is owned by the plan so materialisation and
/// the panel's projection read the same structures without reallocating.
/// </summary>
public sealed class CastPlan
{
    /// <summary>
    /// A new plan with a new list on every read, so what one caller does to its lists never reaches
    /// another's.
    /// </summary>
    public static CastPlan Empty => new(new List<Emission>(), 0f, SpellText.Get("ui.nothing", "Nothing"), false);

    public CastPlan(
        List<Emission> emissions,
        float totalCost,
        string summary,
        bool truncated,
        TargetingKind targeting = TargetingKind.Forward,
        float castTime = 0f,
        SpellKey[] program = null,
        IReadOnlyList<PayloadPlan> payloads = null,
        float bloodCost = 0f,
        CastFlags flags = CastFlags.None)
    {
        Flags = flags;
        Emissions = emissions;
        TotalCost = totalCost;
        // Clamped to the total so a malformed input cannot produce negative
        // mana, and so the split can never claim more blood than exists.
        BloodCost = bloodCost < 0f ? 0f : bloodCost > totalCost ? totalCost : bloodCost;
        Summary = summary;
        Truncated = truncated;
        Targeting = targeting;
        CastTime = castTime;
        // Missing program and payloads become shared empty arrays, so readers never see null.
        Program = program ?? NoProgram;
        Payloads = payloads ?? NoPayloads;
    }

    public ElementKind Element
    {
        get
        {
            // The element comes from the first emission only.
            if (Emissions.Count <= 0)
                return ElementKind.None;
            return Emissions[0].Archetype.Element;
        }
    }

    public bool Raises
    {
        get
        {
            for (int i = 0; i < Emissions.Count; i++)
            {
                if (Emissions[i].Raises)
                    return true;
            }
            return false;
        }
    }

    public bool Consumes
    {
        get
        {
            for (int i = 0; i < Emissions.Count; i++)
            {
                if (Emissions[i].Consumes)
                    return true;
            }
            return false;
        }
    }

    private static readonly SpellKey[] NoProgram = new SpellKey[0];
    private static readonly PayloadPlan[] NoPayloads = new PayloadPlan[0];

    public IReadOnlyList<PayloadPlan> Payloads { get; }

    /// <summary>
    /// The composed program in execution order.
    /// </summary>
    public SpellKey[] Program { get; }
    public IReadOnlyList<Emission> Emissions { get; }
    public float TotalCost { get; }

    /// <summary>
    /// Flags the cast carries. They live on the plan so they survive exactly
    /// as long as the plan the shot is charged from.
    /// </summary>
    public CastFlags Flags { get; }

    /// <summary>
    /// The part of the cast that was paid for in blood rather than mana.
    /// </summary>
    public float BloodCost { get; }

    /// <summary>
    /// A total of 10 with blood 4 leaves a mana cost of 6.
    /// </summary>
    public float ManaCost => TotalCost - BloodCost;

    public TargetingKind Targeting { get; }

    /// <summary>
    /// Seconds the cast takes before it fires; zero for an instant shot.
    /// </summary>
    public float CastTime { get; }

    /// <summary>
    /// The same 0.05 s threshold as the chant comparison, so a cast time of 0.04 s is an instant
    /// shot.
    /// </summary>
    public bool IsRitual => CastTime > 0.05f;

    /// <summary>
    /// Whether the first emission is channelled, making the cast a beam.
    /// </summary>
    public bool IsBeam => Emissions.Count > 0 && Emissions[0].Archetype.Channelled;

    /// <summary>
    /// What the hold will release as. Only meaningful when <see cref="IsBeam"/>.
    /// </summary>
    public ProjectileArchetype BeamArchetype
        => Emissions.Count > 0 ? Emissions[0].Archetype : default;

    public string Summary { get; }
    public bool Truncated { get; }
    public int EmissionCount => Emissions.Count;
}
