using System;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.CharacterStats;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Spells.Runtime;
using UnityEngine;

namespace UnholyRites.Combat
{
    // === Flesh raised from goods ===============================================================

    /// <summary>
    /// A raised body with goods on it is a better thing to send in.
    ///
    /// The goods decide two things about a raised body: how much health it has, and how hard it hits.
    /// Both restate a stat the game already owns rather than touching its damage pipeline.
    /// </summary>
    /// <remarks>
    /// Health is written to the maximum, not to the status bar, and the current health keeps its share of
    /// the new maximum.
    /// </remarks>
    internal static class Endowment
    {
        /// <summary>
        /// A raised body scores at this fraction of what an identical body would while standing on its
        /// own.
        ///
        /// The goods ride what the body earns rather than adding their full value on top.
        /// </summary>
        const float RaisedFraction = 0.5f;

        /// <summary>
        /// What it costs to make a raised body hardier by one step, in goods.
        /// </summary>
        const float ValuePerHealthStep = 500f;

        /// <summary>
        /// What it costs to make a raised body hit harder by one step, in goods.
        /// </summary>
        const float ValuePerDamageStep = 2000f;

        /// <summary>
        /// The most a raised body may be scaled by.
        ///
        /// Past this the overrun becomes a hindrance, so the goods stop making it bigger.
        /// </summary>
        const float SizeCeiling = 1.4f;

        /// <summary>Speed is capped above size because size is the one that starts obscuring the caster.</summary>
        const float SpeedCeiling = 1.5f;

        /// <summary>
        /// How fast each lever opens toward its ceiling.
        /// </summary>
        const float SizeFromHealth = 0.12f;
        const float SpeedFromHealth = 0.15f;

        internal static void ApplyRaised(Unit unit, float goods)
        {
            if (unit == null) return;

            // 1000 in goods is 2 health steps.
            float earned = goods > 0f ? goods / ValuePerHealthStep : 0f;
            // The stitch is 0.5 × (1 + steps): no goods gives 0.5 and halves health, 500 gives
            // 1.0, 1000 gives 1.5.
            float stitch = RaisedFraction * (1f + earned);

            /// <summary>
            /// The current health keeps its share of the maximum.
            /// </summary>
            float before = unit.Stats.GetAttribute(EntityAttributes.MaxHealth);
            float standing = unit.Stats.GetStatus(EntityAttributes.Health);
            float fraction = before > 0f ? standing / before : 1f;

            // Removed first under the same id, so applying again replaces the modifier rather than
            // stacking it.
            unit.Stats.RemoveModifier(EntityAttributes.MaxHealth, HealthId);
            unit.Stats.AddModifier(EntityAttributes.MaxHealth,
                new StatModifier(stitch - 1f, StatModType.PercentMul, HealthId));

            // A maximum of 100 at 50 health that becomes 150 leaves the body at 75.
            unit.Stats.SetStatus(EntityAttributes.Health,
                unit.Stats.GetAttribute(EntityAttributes.MaxHealth) * fraction, false);

            /// <summary>
            /// Only an Npc is scaled and sped up.
            /// </summary>
            if (unit is Npc npc)
            {
                // With 2 steps, size is 1 + 0.4 × (1 − e^−0.6) ≈ 1.18.
                npc.ScaleUnit(Saturating(earned, SizeFromHealth, SizeCeiling), 1f);
                npc.SetBonusMoveSpeed(Saturating(earned, SpeedFromHealth, SpeedCeiling));
            }
        }

        /// <summary>
        /// The health a body with this much in its goods supports, given the multiplier it was stitched with.
        /// </summary>
        internal static float HealthEquivalent(float goods, float stitch)
        {
            // A stitch of 1 or less, NaN or infinity returns the goods unchanged.
            if (!(stitch > 1f) || float.IsInfinity(stitch)) return goods;
            float earned = goods > 0f ? goods / ValuePerHealthStep : 0f;
            // 500 in goods at a stitch of 1.5 gives 500 × (1.5 × 2 − 1) = 1000.
            return ValuePerHealthStep * (stitch * (1f + earned) - 1f);
        }

        internal static void ApplyStrength(Unit unit, float goods)
        {
            // With no goods it returns before the removals, so any earlier damage modifiers stay
            // in place.
            if (unit == null || goods <= 0f) return;
            // 4000 in goods is 2 damage steps.
            float earned = goods / ValuePerDamageStep;

            /// <summary>
            /// Written through two paths: the missile damage and the general damage output, so the bonus
            /// lands whichever path the body's attacks go down.
            /// </summary>
            unit.Stats.RemoveModifier(EntityAttributes.MissileDamageOutput, DamageId);
            unit.Stats.RemoveModifier(EntityAttributes.DamageOutput, DamageId);

            // The same step count is written as a flat amount on missile damage and as a percent
            // multiplier on general damage.
            unit.Stats.AddModifier(EntityAttributes.MissileDamageOutput,
                new StatModifier(earned, StatModType.Flat, DamageId));
            unit.Stats.AddModifier(EntityAttributes.DamageOutput,
                new StatModifier(earned, StatModType.PercentMul, DamageId));
        }

        /// <summary>1 - e^(-x·rate/k) scaled into [1, ceiling) — rises quickly at first, never reaches the top.</summary>
        static float Saturating(float health, float rate, float ceiling)
        {
            // Zero input gives exactly 1. Dividing by k makes the starting slope equal to rate,
            // whatever the ceiling.
            float k = ceiling - 1f;
            return 1f + k * (1f - Mathf.Exp(-health * rate / k));
        }

        /// <summary>
        /// Fixed strings, so every call in one run gets the same ids, and the removals find what an
        /// earlier call added.
        /// </summary>
        static readonly uint HealthId = (uint)"UnholyRites.GraveGoods.Health".GetHashCode();
        static readonly uint DamageId = (uint)"UnholyRites.GraveGoods.Damage".GetHashCode();

        internal static void Report(string what, Exception ex)
            => Plugin.Log.LogWarning($"Grave goods could not be spent on {what}: {ex.Message}");
    }
}
