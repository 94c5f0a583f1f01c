using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Spells;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// The costing of a drawing: a mark farther out draws more of the caster.
    ///
    /// The drawing costs health, not mana. Mana was never the binding constraint in play, so charging it
    /// changed nothing about how far the drawing goes; charging what actually runs out makes the stroke
    /// answer the price.
    /// </summary>
    internal static class BloodPrice
    {
        /// <summary>
        /// A BloodCost of 40 is paid as 10 health.
        /// </summary>
        internal const float ManaPerHealth = 4f;

        /// <summary>
        /// No mark is lethal. A drawing that would leave the caster below this share of their maximum
        /// health is refused.
        /// </summary>
        internal const float FloorFraction = 0.25f;

        /// <summary>
        /// What the drawings may cost in a level, as a share of the caster's maximum health.
        /// </summary>
        internal const float PerLevelFraction = 1f;

        static float _paidThisLevel;

        /// <summary>
        /// A mana charge as the health it is paid out of, owed mana included.
        /// </summary>
        internal static float HealthFor(Spells.CastPlan plan, float owedMana = 0f)
        {
            // A null plan or a non-positive BloodCost adds nothing. Owed mana is added only when
            // it is positive.
            float mana = plan != null && plan.BloodCost > 0f ? plan.BloodCost : 0f;
            if (owedMana > 0f) mana += owedMana;
            return mana / ManaPerHealth;
        }

        /// <summary>
        /// Whether a drawing is one the caster may make at all.
        ///
        /// What bars it is not the price but where the price leaves the body: a drawing that would kill
        /// must be refused before anything is spent on it.
        ///
        /// Health lost to another spell is gone too, so the floor is measured against the health the
        /// caster has now.
        /// </summary>
        internal static bool CanPay(Spells.CastPlan plan, float owedMana, Unit caster, out string why)
        {
            why = null;
            float health = HealthFor(plan, owedMana);
            // A cast that costs no health passes even with no caster.
            if (health <= 0f) return true;

            // With no caster or no stats, the cast is refused with the floor reason, because the
            // floor cannot be measured.
            if (caster == null || caster.Stats == null)
            {
                why = "cast.blood_floor";
                return false;
            }

            float max = caster.Stats.GetAttribute(EntityAttributes.MaxHealth);
            float current = caster.Stats.GetStatus(EntityAttributes.Health);

            // With a maximum of 100 the floor is 25. From 40 health, a price of 20 is refused (20
            // < 25). From 50 health, a price of 25 is allowed (25 is not below 25).
            if (current - health < max * FloorFraction)
            {
                why = "cast.blood_floor";
                return false;
            }

            // The level's total may not exceed the maximum health. With a maximum of 100 and 90
            // already paid, a price of 15 is refused.
            if (PaidThisLevel() + health > max * PerLevelFraction)
            {
                why = "cast.blood_spent";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Charge what is owed off the caster's own health.
        /// </summary>
        internal static void Pay(Spells.CastPlan plan, float owedMana, Unit caster)
        {
            float health = HealthFor(plan, owedMana);
            if (health <= 0f || caster == null || caster.Stats == null) return;

            float available = caster.Stats.GetStatus(EntityAttributes.Health);
            // Checks neither the floor nor the cap. Whatever is owed is subtracted.
            caster.Stats.SetStatus(EntityAttributes.Health, available - health, false);

            // Called for its side effect: if the level has changed, the tally is cleared before
            // this charge is added to it.
            PaidThisLevel();

            /// <summary>
            /// Recorded against what is actually drawn and charged, not against what the roll set out,
            /// which is discretionary. A deferred cast that is refused for want of a hand still owes
            /// nothing; one that is released still does.
            /// </summary>
            _paidThisLevel += health;
        }

        /// <summary>
        /// What this run of the level has already been charged, cleared when the level changes.
        ///
        /// Per run rather than per caster, keyed by the level's seed and index.
        /// </summary>
        static float PaidThisLevel()
        {
            GameManager gm = StaticInstance<GameManager>.Instance;
            // Without a GameManager the key is 0. Because _level starts at long.MinValue, the very
            // first call always clears the tally.
            long run = gm != null ? gm.currentSeed ^ ((long)gm.currentLevelIndex << 48) : 0L;
            if (run != _level)
            {
                _level = run;
                _paidThisLevel = 0f;
            }
            return _paidThisLevel;
        }
        static long _level = long.MinValue;
    }
}
