using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Spells;

namespace UnholyRites.Combat
{
    /// <summary>
    /// The flash a cast throws back at its own caster, as Radiance's holy light does. It is shown
    /// the way every spell shows blindness on a unit: through the game's Blind status.
    /// </summary>
    internal static class SpellSelfFlash
    {
        /// <summary>
        /// After a fired cast, blinds the caster by the largest FlashesCaster among the plan's
        /// effects. Nothing happens when none flashes or there is no caster.
        /// </summary>
        internal static void AfterCast(CastPlan plan, Unit caster)
        {
            if (plan == null || caster == null) return;
            float strongest = 0f;
            for (int i = 0; i < plan.Emissions.Count; i++)
            {
                float flash = plan.Emissions[i].Archetype.FlashesCaster;
                if (flash > strongest) strongest = flash;
            }
            if (strongest <= 0f) return;
            // Topped up rather than stacked, as every blindness is, and with no applier: the caster
            // is not registered as having struck itself.
            float increment = strongest - SpellMarks.Read(caster, MarkKind.Blind);
            if (increment > 0f) SpellMarks.Apply(caster, MarkKind.Blind, increment, null);
        }
    }
}
