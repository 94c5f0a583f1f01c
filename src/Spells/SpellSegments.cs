using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnholyRites.Spells;

/// <summary>
/// A spellbook written as more than one bolt, cut at each Next, or split into
/// two hands. Every segment is its own spell.
/// </summary>
public sealed class SpellSegments
{
    private SpellSegments(List<CastPlan> plans, string summary, string key, bool hands = false)
    {
        Plans = plans;
        Summary = summary;
        Key = key;
        Hands = hands;
    }

    /// <summary>
    /// True for the dual-hand book (left, then right).
    /// False for segments cut at each Next.
    /// </summary>
    public bool Hands { get; }

    /// <summary>
    /// Identifies what the player wrote.
    /// </summary>
    public string Key { get; }
    public IReadOnlyList<CastPlan> Plans { get; }
    public string Summary { get; }

    public int Count => Plans.Count;

    /// <summary>
    /// Splits at each <see cref="SpellCategory.Segment"/>. A segment that fires
    /// nothing is counted rather than kept.
    /// </summary>
    public static SpellSegments Compile(IReadOnlyList<SpellDefinition> program, ISpellSource spells)
    {
        // Starts with one open group so spells before the first Next form segment one. A leading
        // Next, or two in a row, leaves an empty group behind.
        var groups = new List<List<SpellDefinition>> { new List<SpellDefinition>() };
        if (program != null)
        {
            for (int i = 0; i < program.Count; i++)
            {
                SpellDefinition d = program[i];
                // Null entries are ignored rather than ending a segment.
                if (d == null) continue;
                if (d.Category == SpellCategory.Segment)
                    groups.Add(new List<SpellDefinition>());
                else
                    groups[groups.Count - 1].Add(d);
            }
        }

        var plans = new List<CastPlan>();
        int dropped = 0;
        var key = new StringBuilder();
        for (int i = 0; i < groups.Count; i++)
        {
            // An empty group, such as one left by consecutive Nexts, is skipped without being
            // counted. Only a non-empty group that fires nothing counts as dropped.
            if (groups[i].Count == 0) continue;
            CastPlan plan = SpellCompiler.Compile(groups[i], spells);
            if (plan.EmissionCount > 0)
            {
                plans.Add(plan);
                // The key is built from kept plans only, each ending with '|':
                // "fireball>split|frostbolt|". Books that differ only in dropped segments or extra
                // Nexts therefore share a key.
                key.Append(string.Join(">", plan.Program)).Append('|');
            }
            else dropped++;
        }
        // The result always has at least one plan. When everything was dropped it is
        // CastPlan.Empty and the key is an empty string.
        if (plans.Count == 0) plans.Add(CastPlan.Empty);

        return new SpellSegments(plans, Describe(plans, dropped), key.ToString());
    }

    /// <summary>
    /// The dual-hand book: left then right, and those two only. Either side
    /// may stand alone.
    /// </summary>
    public static SpellSegments CompileHands(IReadOnlyList<SpellDefinition> left, IReadOnlyList<SpellDefinition> right, ISpellSource spells, int dropped = 0, int handSlots = 0)
    {
        CastPlan leftPlan = Hand(left, spells);
        CastPlan rightPlan = Hand(right, spells);

        // Always exactly two plans, left at 0 and right at 1, even when one or both are Empty.
        var plans = new List<CastPlan> { leftPlan, rightPlan };

        // The side markers keep a left-only book distinct from a right-only one: "L:fireball|R:"
        // against "L:|R:fireball".
        string key =
            "L:" + string.Join(">", leftPlan.Program) +
            "|R:" + string.Join(">", rightPlan.Program);

        var summary = new StringBuilder();
        summary.Append(SpellText.Get("ui.hand_left", "Trigger hand")).Append('\n')
            .Append(leftPlan.EmissionCount > 0 ? leftPlan.Summary : SpellText.Get("ui.hand_empty", "Casts nothing")).Append('\n')
            .Append(SpellText.Get("ui.hand_right", "Aim-button hand")).Append('\n')
            .Append(rightPlan.EmissionCount > 0 ? rightPlan.Summary : SpellText.Get("ui.hand_empty", "Casts nothing"));
        // Both counts come from the caller; nothing is trimmed here. With the default handSlots
        // the message would read "at most 0".
        if (dropped > 0) summary.Append('\n').Append(string.Format(SpellText.Get("ui.hand_overflow", "A hand holds at most {0} spells; {1} past that were left out"), handSlots, dropped));
        // The hint appears only when the left hand casts and the right does not.
        if (rightPlan.EmissionCount == 0 && leftPlan.EmissionCount > 0)
            summary.Append('\n').Append(SpellText.Get("ui.hand_hint", "Spells after a Next go to the aim-button hand"));

        return new SpellSegments(plans, summary.ToString(), key, hands: true);
    }

    /// <summary>
    /// One hand's program, compiled with any Next left out.
    /// </summary>
    private static CastPlan Hand(IReadOnlyList<SpellDefinition> program, ISpellSource spells)
    {
        var rest = new List<SpellDefinition>();
        if (program != null)
            for (int i = 0; i < program.Count; i++)
                if (program[i] != null && program[i].Category != SpellCategory.Segment) rest.Add(program[i]);
        // A Next inside a hand is removed, not cut on, so the whole list compiles as one plan.
        if (rest.Count == 0) return CastPlan.Empty;

        // A hand that compiles to nothing is Empty.
        CastPlan plan = SpellCompiler.Compile(rest, spells);
        return plan.EmissionCount > 0 ? plan : CastPlan.Empty;
    }

    private static string Describe(List<CastPlan> plans, int dropped)
    {
        // A single note covers any number of dropped segments.
        string note = dropped > 0 ? "\n" + SpellText.Get("ui.segment_dropped", "A segment that fires nothing was left out") : string.Empty;
        // One plan gets no "Segment 1 of 1" header.
        if (plans.Count == 1) return plans[0].Summary + note;

        var builder = new StringBuilder();
        for (int i = 0; i < plans.Count; i++)
        {
            if (i > 0) builder.Append('\n');
            builder.Append(string.Format(CultureInfo.InvariantCulture, SpellText.Get("ui.segment", "Segment {0} of {1}"), i + 1, plans.Count)).Append('\n').Append(plans[i].Summary);
        }
        return builder.Append(note).ToString();
    }
}
