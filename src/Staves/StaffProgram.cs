using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using UnholyRites.Content;
using UnholyRites.Spells;
using UnityEngine;

namespace UnholyRites.Staves;

/// <summary>
/// Owns compilation: the program is compiled when it is asked for, so the
/// tooltip, the panel and the projectile read the same plan.
/// </summary>
public static class StaffProgram
{
    /// <summary>
    /// One counter for every staff. Bumping it makes each cached plan stale without walking the
    /// cache.
    /// </summary>
    private static int _generation;

    /// <summary>
    /// Entries live only as long as their item, so no removal is needed when a staff goes away.
    /// </summary>
    private static readonly ConditionalWeakTable<InventoryItem, CachedPlan> Cache = new();

    /// <summary>
    /// Shared by every caller that has no idle rows, so it must never be added to.
    /// </summary>
    private static readonly List<IdleRow> NoIdleRows = new();

    /// <summary>
    /// Built once per type rather than once per row per record: what it copies
    /// never changes at runtime, and walking graphs of game objects with
    /// reflection is the slow part of this method.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo[]> FieldsOf = new();

    private sealed class CachedPlan
    {
        /// <summary>
        /// -1 so a fresh entry can never match the generation counter while it is still at zero.
        /// </summary>
        internal int Version = -1;
        internal SpellSegments Plan;
        internal string Oath;
        internal EnchantmentDefinition[] Rows;
        internal List<IdleRow> Idle;
    }

    /// <summary>
    /// A row the current program ignores, with the one line of why. The panel
    /// greys these and shows the line.
    /// </summary>
    internal readonly struct IdleRow
    {
        internal readonly int Index;
        internal readonly SpellKey Spell;
        internal readonly string Name;
        internal readonly string Reason;
        internal IdleRow(int index, SpellKey spell, string name, string reason)
        { Index = index; Spell = spell; Name = name; Reason = reason; }
    }

    /// <summary>
    /// Called when a placement settles, and by the panel after a move:
    /// better to compile once too often than to show a stale effect.
    /// </summary>
    public static void Invalidate() => _generation++;

    public static SpellSegments For(InventoryItem staff)
    {
        if (staff == null || !SpellContent.IsStaff(staff.itemDefinition))
            return null;
        string oath = Oaths.Active();
        CachedPlan c = Cache.GetValue(staff, _ => new CachedPlan());

        // The compiled program is cached against the rows rather than read
        // straight off staff.enchantments. ReferenceEquals on each row is
        // cheap and read-only. Everything else that changes behaviour already
        // invalidates through _generation.
        if (c.Version == _generation && c.Plan != null && c.Oath == oath && SameRows(c.Rows, staff.enchantments))
            return c.Plan;

        c.Plan = Compile(staff, oath);
        c.Version = _generation;
        c.Oath = oath;
        // A copy, so later edits to the item's list cannot change what the cached rows are
        // compared against.
        c.Rows = staff.enchantments.ToArray();
        // The idle rows are only valid against the program they were computed
        // from, so a recompile throws them away with the plan.
        c.Idle = null;
        return c.Plan;
    }

    /// <summary>
    /// The program with one extra spell appended, compiled fresh rather than
    /// through <see cref="For"/>, so the cache keyed to the staff's real rows
    /// is neither read nor disturbed.
    ///
    /// Null without a staff.
    /// </summary>
    internal static SpellSegments CompileWith(InventoryItem staff, SpellDefinition extra)
    {
        if (staff == null)
            return null;
        return Compile(staff, Oaths.Active(), skip: null, extra);
    }

    /// <summary>
    /// Whether two programs are the same cast, compared by their fingerprints:
    /// cost, targeting, flags, payloads and every emission's fields.
    /// </summary>
    internal static bool SameEffect(SpellSegments a, SpellSegments b, out bool chantDiffers)
    {
        // A chant counts as different only past 0.05 s, the same threshold IsRitual uses. A cast
        // of 0.50 s against 0.53 s reads as the same chant.
        chantDiffers = a != null && b != null && Math.Abs(Chant(a) - Chant(b)) > 0.05f;
        return a != null && b != null && Fingerprint(a) == Fingerprint(b);
    }

    /// <summary>
    /// Why a row changes nothing, phrased in terms of the row rather than of
    /// the game.
    /// </summary>
    internal static string IdleReason(SpellDefinition spell, bool onlyChant) => ReasonFor(spell, onlyChant);

    internal static float TotalCost(SpellSegments segments)
    {
        float total = 0f;
        // Summed over every segment, so two hands costing 3 and 5 total 8.
        for (int i = 0; i < segments.Plans.Count; i++)
            total += segments.Plans[i].TotalCost;
        return total;
    }

    internal static float ChantOf(SpellSegments segments) => Chant(segments);

    // --- Idle spells ---------------------------------------------------------

    /// <summary>
    /// The rows the current program ignores, in placement order.
    /// </summary>
    /// <remarks>
    /// Two-handed kinds always get an empty list.
    /// </remarks>
    internal static List<IdleRow> IdleRows(InventoryItem staff)
    {
        SpellSegments program = For(staff);
        // Two-handed kinds get the shared empty list and never run the simulation.
        if (program == null || StaffDefinitions.Of(staff).HandSlots > 0)
            return NoIdleRows;
        CachedPlan cache = Cache.GetValue(staff, _ => new CachedPlan());
        if (cache.Idle != null)
            return cache.Idle;
        List<IdleRow> result = ComputeIdle(staff, program);
        // Cached on the same plan, so repeated rebuilds reuse the result
        // instead of paying the simulation again.
        cache.Idle = result;
        return result;
    }

    private static List<IdleRow> ComputeIdle(InventoryItem staff, SpellSegments program)
    {
        string oath = Oaths.Active();
        HashSet<int> skipped = new();
        // The fingerprint rather than just the delay: course, flags and cost
        // all shape the cast, and a comparison that missed any of them would
        // call a material change "nothing".
        string fingerprint = Fingerprint(program);
        float chant = Chant(program);

        List<IdleRow> idle = new();
        // Repeats until a pass changes nothing. One pass is not enough,
        // because skipping one row can change what another row is worth.
        //
        // Termination: each committed pass enlarges a set bounded by the row
        // count.
        for (bool released = true; released;)
        {
            released = false;
            // Walks from the last row back. A row kept in the skip set stays out of every later
            // compile, so each remaining row is tested against a program already lacking the idle
            // ones.
            for (int i = staff.enchantments.Count - 1; i >= 0; i--)
            {
                EnchantmentDefinition row = staff.enchantments[i];
                // Rows that are not spells, or are not in the catalog, are never reported idle.
                if (skipped.Contains(i) || row == null || !SpellContent.TryGetSpell(row, out SpellKey key) || !ContentBootstrap.Catalog.TryGet(key, out SpellDefinition definition) || definition == null)
                    continue;
                skipped.Add(i);
                SpellSegments leaner = Compile(staff, oath, skipped);
                // Anything that survives the skip is an identical cast.
                if (Fingerprint(leaner) != fingerprint)
                {
                    skipped.Remove(i);
                    continue;
                }
                float leanerChant = Chant(leaner);
                // The fingerprint leaves out cast time, so a row whose removal changes only the
                // chant gets the chant reason.
                idle.Add(new IdleRow(i, key, definition.DisplayName, ReasonFor(definition, Math.Abs(leanerChant - chant) > 0.05f)));
                // Later rows are measured against the leaner chant, so each reason reflects that
                // row's own contribution.
                chant = leanerChant;
                released = true;
            }
        }
        // Rows are found back to front and over several passes, so they are put back into
        // placement order here.
        idle.Sort((a, b) => a.Index.CompareTo(b.Index));
        return idle;
    }

    private static string ReasonFor(SpellDefinition spell, bool onlyChant)
    {
        if (onlyChant)
            return SpellText.Get("idle.chant", "a chant that strengthens nothing");
        switch (spell.Category)
        {
            case SpellCategory.Transform:
                return SpellText.Get("idle.modifier", "it changes nothing that is cast");
            case SpellCategory.Payload:
                return SpellText.Get("idle.trigger", "it triggers nothing");
            case SpellCategory.Segment:
                return SpellText.Get("idle.segment", "it splits off no part that casts");
            default:
                return SpellText.Get("idle.other", "left out, see the lines above");
        }
    }

    /// <summary>
    /// What the compiled program is, rather than what it happens to equal. Cost
    /// and feel are both matched, so a line that pays less mana while casting
    /// slower is not called identical.
    /// </summary>
    private static string Fingerprint(SpellSegments segments)
    {
        StringBuilder sb = new();
        for (int i = 0; i < segments.Plans.Count; i++)
        {
            CastPlan plan = segments.Plans[i];
            // "R" round-trips the float, so costs that differ only past a few decimals still give
            // different fingerprints.
            sb.Append('[').Append(plan.TotalCost.ToString("R", CultureInfo.InvariantCulture))
                .Append(' ').Append(plan.BloodCost.ToString("R", CultureInfo.InvariantCulture))
                .Append(' ').Append(plan.Targeting)
                .Append(' ').Append(plan.Flags & ~CastFlags.SwitchStaff)
                .Append(' ').Append(plan.Truncated);
            for (int e = 0; e < plan.Emissions.Count; e++)
                Dump(sb, plan.Emissions[e], 0);
            for (int p = 0; p < plan.Payloads.Count; p++)
            {
                PayloadPlan payload = plan.Payloads[p];
                sb.Append(" {").Append(payload.Depth).Append(' ').Append(payload.Trigger).Append(' ')
                    .Append(payload.ChargedCost.ToString("R", CultureInfo.InvariantCulture));
                for (int e = 0; e < payload.Emissions.Count; e++)
                    Dump(sb, payload.Emissions[e], 0);
                sb.Append('}');
            }
            sb.Append(']');
        }
        return sb.ToString();
    }

    /// <summary>
    /// A public field walk rather than a per-type list, so a field added to an
    /// emission is covered without editing this. Depth-bounded because the
    /// graph can in principle loop.
    /// </summary>
    private static void Dump(StringBuilder sb, object value, int depth)
    {
        if (value == null)
        {
            sb.Append(" null");
            return;
        }
        Type type = value.GetType();
        // Past depth 4 the value is printed instead of walked, so no path goes deeper than five
        // levels.
        if (depth > 4 || type.IsPrimitive || type.IsEnum || value is string || value is decimal)
        {
            // Invariant culture keeps the fingerprint independent of the system locale.
            sb.Append(' ').Append(value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString());
            return;
        }
        if (!FieldsOf.TryGetValue(type, out FieldInfo[] fields))
        {
            // Public instance fields only, so base-class handles do not leak
            // into the signature.
            fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            FieldsOf[type] = fields;
        }
        // Types with no public fields fall back to their ToString.
        if (fields.Length == 0)
        {
            sb.Append(' ').Append(value);
            return;
        }
        sb.Append(" (");
        for (int f = 0; f < fields.Length; f++)
            Dump(sb, fields[f].GetValue(value), depth + 1);
        sb.Append(')');
    }

    /// <summary>
    /// Same length and the same references. Integers first, because a length
    /// mismatch settles it without touching the graph.
    /// </summary>
    private static bool SameRows(EnchantmentDefinition[] cached, List<EnchantmentDefinition> now)
    {
        if (cached == null || now == null || cached.Length != now.Count)
            return false;
        for (int i = 0; i < cached.Length; i++)
        {
            if (!ReferenceEquals(cached[i], now[i]))
                return false;
        }
        return true;
    }

    private static float Chant(SpellSegments segments)
    {
        float total = 0f;
        for (int i = 0; i < segments.Plans.Count; i++)
            total += segments.Plans[i].CastTime;
        return total;
    }

    /// <summary>
    /// Skip holds indices into staff.enchantments, not into the compiled list. It is applied only
    /// on the one-handed path.
    /// </summary>
    private static SpellSegments Compile(InventoryItem staff, string oath, HashSet<int> skip = null, SpellDefinition extra = null)
    {
        StaffDefinition kind = StaffDefinitions.Of(staff);
        if (kind.HandSlots > 0)
            return CompileHands(staff, oath, kind, extra);

        List<SpellDefinition> rows = new(staff.enchantments.Count);
        for (int i = 0; i < staff.enchantments.Count; i++)
        {
            EnchantmentDefinition row = staff.enchantments[i];
            if (skip != null && skip.Contains(i))
                continue;
            // Decided by the stored key, never by the item's name or icon.
            if (row == null || !SpellContent.TryGetSpell(row, out SpellKey key))
                continue;
            if (ContentBootstrap.Catalog.TryGet(key, out SpellDefinition definition) && definition != null)
                rows.Add(definition);
        }
        if (extra != null)
            rows.Add(extra);

        // Oath rows go in first, then locked rows, so a locked row lands after the oath row
        // closing a segment. With oath O and locked L, [A, Seg, B] becomes [A, O, L, Seg, B, O,
        // L].
        return SpellSegments.Compile(WithLockedRows(WithOathRows(rows, oath), kind), ContentBootstrap.Catalog);
    }

    /// <summary>
    /// Two-handed compilation. The first segment row divides the hands: rows
    /// before it go left, rows after it go right. Without one, rows from slots
    /// below the hand size go left and the rest go right. Each hand is then cut
    /// to its capacity and compiled as its own program.
    /// </summary>
    private static SpellSegments CompileHands(InventoryItem staff, string oath, StaffDefinition kind, SpellDefinition extra = null)
    {
        List<SpellDefinition> rows = new(staff.enchantments.Count + 1);
        List<int> sources = new(staff.enchantments.Count + 1);
        int divider = -1;
        // The extra spell acts as one more row at index Count, and that index is what sources
        // records for it.
        int stated = staff.enchantments.Count + (extra != null ? 1 : 0);
        for (int i = 0; i < stated; i++)
        {
            SpellDefinition definition = null;
            if (i < staff.enchantments.Count)
            {
                EnchantmentDefinition row = staff.enchantments[i];
                if (row == null || !SpellContent.TryGetSpell(row, out SpellKey key))
                    continue;
                if (!ContentBootstrap.Catalog.TryGet(key, out definition))
                    continue;
            }
            else
                definition = extra;
            if (definition == null)
                continue;
            // Only the first segment row sets the divider. Every segment row is left out of both
            // hands.
            if (definition.Category == SpellCategory.Segment)
            {
                if (divider < 0)
                    divider = rows.Count;
            }
            else
            {
                rows.Add(definition);
                sources.Add(i);
            }
        }

        List<SpellDefinition> left = new(kind.HandSlots);
        List<SpellDefinition> right = new(kind.HandSlots);
        for (int i = 0; i < rows.Count; i++)
            ((divider >= 0 ? i < divider : sources[i] < kind.HandSlots) ? left : right).Add(rows[i]);

        // The number of rows cut from both hands is passed on with the
        // composition.
        int truncated = Trim(left, kind.HandSlots) + Trim(right, kind.HandSlots);

        return SpellSegments.CompileHands(
            WithLockedRows(WithOathRows(left, oath), kind),
            WithLockedRows(WithOathRows(right, oath), kind),
            ContentBootstrap.Catalog,
            truncated,
            kind.HandSlots);
    }

    /// <summary>
    /// Shortens a hand's rows to what fits and says how many were cut.
    /// </summary>
    private static int Trim(List<SpellDefinition> hand, int most)
    {
        int cut = hand.Count - most;
        if (cut <= 0)
            return 0;
        hand.RemoveRange(most, cut);
        return cut;
    }

    /// <summary>
    /// Adds the active oath's row at the end of every segment that holds a
    /// spell, so an oath never interleaves into one chant.
    /// </summary>
    internal static List<SpellDefinition> WithOathRows(List<SpellDefinition> program, string oath)
    {
        string row = Oaths.RowOf(oath);
        if (row == null || !ContentBootstrap.Catalog.TryGet(new SpellKey(row), out SpellDefinition oathRow) || oathRow == null)
            return program;

        // Appended before each segment split that closes a non-empty segment,
        // and after the last one, rather than once at the very end.
        List<SpellDefinition> result = new(program.Count + 2);
        // Set by any non-null, non-segment row, so runs of segment rows or an empty program add no
        // oath row.
        bool pending = false;
        for (int i = 0; i < program.Count; i++)
        {
            if (program[i] != null && program[i].Category == SpellCategory.Segment)
            {
                if (pending)
                    result.Add(oathRow);
                pending = false;
            }
            else if (program[i] != null)
                pending = true;
            // Null entries are carried through unchanged.
            result.Add(program[i]);
        }
        if (pending)
            result.Add(oathRow);
        return result;
    }

    /// <summary>
    /// A row the staff carries and the player cannot remove or replace. It is
    /// placed before every payload and every segment split, and once more at
    /// the end of the program.
    /// </summary>
    internal static List<SpellDefinition> WithLockedRows(List<SpellDefinition> program, StaffDefinition kind)
    {
        if (kind == null || string.IsNullOrEmpty(kind.LockedRow) || !ContentBootstrap.Catalog.TryGet(new SpellKey(kind.LockedRow), out SpellDefinition locked) || locked == null)
            return program;

        List<SpellDefinition> result = new(program.Count + 4);
        for (int i = 0; i < program.Count; i++)
        {
            SpellDefinition row = program[i];
            if (row != null && (row.Category == SpellCategory.Payload || row.Category == SpellCategory.Segment))
                result.Add(locked);
            result.Add(row);
        }
        // Always appended, so even an empty program compiles as the single locked row.
        result.Add(locked);
        return result;
    }
}
