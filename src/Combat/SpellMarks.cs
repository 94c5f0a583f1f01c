using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Spells;
using UnityEngine;

namespace UnholyRites.Combat
{
    // The mod's reading of the status marks: which game status a spell's mark sets,
    // how much of it a unit carries, and how a spell applies it.
    //
    // A unit is never modelled here. `Unit.Stats` is the game's own, and this file only
    // reads it and writes through the calls the game already uses.
    internal static class SpellMarks
    {
        /// <summary>The status a spell's mark sets, or <c>UNSET</c> for one that sets none.</summary>
        internal static EntityAttributes ToStatus(MarkKind mark)
        {
            switch (mark)
            {
                case MarkKind.Burn:   return EntityAttributes.Fire;
                case MarkKind.Chill:  return EntityAttributes.Cold;
                case MarkKind.Poison: return EntityAttributes.Poison;
                case MarkKind.Oil:    return EntityAttributes.Acid;
                case MarkKind.Soak:   return EntityAttributes.Wet;
                case MarkKind.Shock:  return EntityAttributes.Electric;
                case MarkKind.Brand:  return EntityAttributes.Bleed;
                case MarkKind.Hex:    return EntityAttributes.HexLink;
                // Stone has no status of its own. It maps to the status that clears puddles.
                case MarkKind.Stone:  return EntityAttributes.ClearsPuddles;
                case MarkKind.Fear:   return EntityAttributes.Fear;
                case MarkKind.Blind:  return EntityAttributes.Blind;
                default:              return EntityAttributes.UNSET;
            }
        }

        /// <summary>
        /// Marks that are topped up rather than stacked: Brand, Hex, Fear and Blind.
        /// </summary>
        internal static bool TopsUp(MarkKind mark)
        {
            return mark == MarkKind.Brand || mark == MarkKind.Hex || mark == MarkKind.Fear ||
                mark == MarkKind.Blind;
        }

        private static float Ceiling(Unit unit, EntityAttributes status)
        {
            // With no stats, or no active cap for this status, the ceiling reads as unbounded.
            if (unit?.Stats == null) return float.PositiveInfinity;
            ActiveStatsList<int> active = unit.Stats.activeMaxEntityStatusValues;
            float[] values = unit.Stats.maxEntityStatusValues;
            int index = (int)status;
            // A cap counts only while its index is listed among the active maximums, whatever the
            // array holds.
            if (active == null || values == null || index < 0 || index >= values.Length ||
                !active.Contains(index)) return float.PositiveInfinity;
            return values[index];
        }

        /// <summary>How far the existing dose is burned, taken against its own cap.</summary>
        internal static float Fullness(Unit unit, MarkKind mark)
        {
            float level = Read(unit, mark);
            if (level <= 0f) return 0f;
            // A cap the mod cannot read falls back to 100.
            float ceiling = Ceiling(unit, ToStatus(mark));
            // For example, 30 against a cap of 60 gives 0.5, and 30 with no readable cap gives
            // 0.3. The result is not clamped to 1.
            return level / (ceiling > 0f && !float.IsInfinity(ceiling) ? ceiling : 100f);
        }

        /// <summary>What the unit currently carries of a spell's mark. `UNSET` and no stat reads as none.</summary>
        internal static float Read(Unit unit, MarkKind mark)
        {
            EntityAttributes status = ToStatus(mark);
            if (unit == null || unit.Stats == null || status == EntityAttributes.UNSET) return 0f;
            // Read raw, not scaled by resistances.
            return unit.Stats.GetStatus(status);
        }

        /// <summary>
        /// Applies a spell's mark with the game's own path and returns what it added.
        /// </summary>
        internal static float Apply(Unit unit, MarkKind mark, float amount, Unit applier)
        {
            EntityAttributes status = ToStatus(mark);
            if (unit == null || unit.Stats == null || status == EntityAttributes.UNSET || amount <= 0f)
            {
                return 0f;
            }
            float before = unit.Stats.GetStatus(status);
            // The applier is registered before the status changes. It is skipped when there is no
            // applier, not treated as an error.
            if (applier != null) unit.RegisterAppliedStatus(status, applier);
            unit.Stats.ModifyStatus(status, amount, false);
            // Measured as the change the game actually made, so a capped or resisted dose returns
            // less than amount, possibly 0.
            float gained = unit.Stats.GetStatus(status) - before;
            // A soak that added nothing, for example one already at its cap, leaves fire and
            // poison alone.
            if (mark == MarkKind.Soak && gained > 0f)
            {
                // Soaking is how fire is put out and how poison is washed off; without this
                // a wet unit stayed on fire for the remainder of its own timer.
                unit.Stats.SetStatus(EntityAttributes.Fire, 0f, false);
                unit.Stats.SetStatus(EntityAttributes.Poison, 0f, false);
            }
            return gained;
        }
    }
}
