namespace UnholyRites.Spells;

/// <summary>
/// The reactions this mod adds, keyed by the element that triggers them and
/// the mark they consume.
/// </summary>
public static class SpellReactions
{
    /// <summary>
    /// TryFind takes the first matching rule in array order. A rule added for an element and mark
    /// pair already listed must therefore be placed with that order in mind, or it will shadow the
    /// existing rule or be shadowed by it.
    /// </summary>
    public static readonly Reaction[] All = new[]
    {
        // Fire turns Chill into Soak.
        new Reaction
        {
            // MaxPoints 100 × ProducePerPoint 0.6 = 60, which equals MaxProduced. Change these
            // together so the cap stays meaningful.
            Trigger = ElementKind.Fire,
            Consumes = MarkKind.Chill,
            Threshold = 35f,
            Effect = ReactionEffect.Convert,
            MaxPoints = 100f,
            Produces = MarkKind.Soak,
            ProducePerPoint = 0.6f,
            MaxProduced = 60f,
            DamageAs = ElementKind.Frost,
            ReachesTheDead = true,
            Puddles = 3,
        },

        // Electric finds the water and chains along it.
        new Reaction
        {
            Trigger = ElementKind.Electric,
            Consumes = MarkKind.Soak,
            Threshold = 1f,
            Effect = ReactionEffect.Chain,
            LeavesMark = true,
            OnlyIfTargetLacks = MarkKind.Shock,
            ChainHops = 3,
            ChainRange = 6f,
            ChainFalloff = 0.6f,
            DamageAs = ElementKind.Electric,
        },

        // Frost turns Soak back into Chill, once per cast and not for a target standing in water.
        new Reaction
        {
            Trigger = ElementKind.Frost,
            Consumes = MarkKind.Soak,
            Threshold = 1f,
            Effect = ReactionEffect.Convert,
            MaxPoints = 100f,
            Produces = MarkKind.Chill,
            ProducePerPoint = 0.2f,
            MaxProduced = 20f,
            NotInWater = true,
            OncePerCast = true,
        },

        // Fire detonates poison, and sets the liquid nearby burning.
        new Reaction
        {
            Trigger = ElementKind.Fire,
            Consumes = MarkKind.Poison,
            Threshold = 10f,
            Effect = ReactionEffect.Detonate,
            DamagePerPoint = 3.5f,
            MaxPoints = 15f,
            BaseRadius = 1.5f,
            RadiusPerPoint = 0.135f,
            MaxRadius = 3.5f,
            DamageAs = ElementKind.Poison,
            LiquidReach = 3f,
            LiquidBurn = 20f,
            LiquidBurnTime = 4f,
            LiquidBurnRadius = 1.8f,
        },
    };

    /// <summary>The first reaction for this element and mark whose threshold the amount reaches.</summary>
    public static bool TryFind(ElementKind element, MarkKind mark, float amount, out Reaction rule)
    {
        for (int i = 0; i < All.Length; i++)
        {
            Reaction candidate = All[i];
            if (candidate.Trigger != element || candidate.Consumes != mark) continue;
            // An amount below this rule's threshold does not end the search; a later rule for the
            // same pair with a lower threshold can still match.
            if (amount < candidate.Threshold) continue;
            rule = candidate;
            return true;
        }

        // With no match, rule is the default Reaction, so callers must check the return value
        // before using it.
        rule = default;
        return false;
    }
}
