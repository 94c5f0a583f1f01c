using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Effects;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Spells;
using UnholyRites.Spells.Runtime;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// Runs the element-and-mark rules of <see cref="SpellReactions"/>: a hit finds its rule before
    /// it lands, spends the mark after, and the reaction fires once the frame's pass is over.
    /// </summary>
    internal static class SpellReactor
    {
        /// <summary>
        /// How many further waves a pool lit by a reaction may spread through (see PoisonFireChain).
        /// </summary>
        private const int PoolHops = 3;

        /// <summary>
        /// Where a chain strikes a body, above its feet: the chest height kills are replayed from.
        /// </summary>
        private const float ChestHeight = 1f;

        /// <summary>
        /// How far around a body's feet water is looked for when a rule will not act in water.
        /// </summary>
        private const float FeetReach = 0.3f;

        /// <summary>
        /// A catalyst's echo strikes at this share of the reaction that set it off.
        /// </summary>
        private const float EchoStrength = 0.5f;

        /// <summary>
        /// Keyed by emission seed in the high 32 bits and instance id in the low 32: the time a
        /// once-per-cast rule last spent that target's mark.
        /// </summary>
        private static readonly Dictionary<long, float> Spent = new Dictionary<long, float>();
        private static readonly List<long> Forget = new List<long>();
        private static readonly List<Vector3> Pools = new List<Vector3>();
        private static readonly List<Unit> Visited = new List<Unit>();
        private static readonly List<Unit> Struck = new List<Unit>();
        private static readonly Collider[] Feet = new Collider[32];

        /// <summary>
        /// The first rule this hit's element finds in a mark the target carries, and how much of
        /// that mark there is. Read before the hit; nothing is changed.
        /// </summary>
        internal static bool Pending(Unit target, in ActiveEmission e, out Reaction rule, out float amount)
        {
            rule = default;
            amount = 0f;
            // Reaction damage and nail payouts are struck with NoReaction, so they never set off
            // a reaction of their own.
            if (e.NoReaction || target == null) return false;
            Reaction[] all = SpellReactions.All;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Trigger != e.Element) continue;
                MarkKind mark = all[i].Consumes;
                float carried = SpellMarks.Read(target, mark);
                if (carried <= 0f) continue;
                if (!SpellReactions.TryFind(e.Element, mark, carried, out Reaction found)) continue;
                if (!target.IsAlive && !found.ReachesTheDead) continue;
                // Electric chains only through a body it has not already shocked.
                if (found.OnlyIfTargetLacks != MarkKind.None &&
                    SpellMarks.Read(target, found.OnlyIfTargetLacks) > 0f) continue;
                if (found.NotInWater && StandsInWater(target)) continue;
                rule = found;
                amount = carried;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the rule's mark off the target, unless the rule leaves it. False when there was
        /// nothing left to spend, or a once-per-cast rule has already spent this target's.
        /// </summary>
        internal static bool Spend(Unit target, Reaction rule, uint seed)
        {
            if (target == null || target.Stats == null) return false;
            // Read again after the hit, which may have changed what the target carries.
            float carried = SpellMarks.Read(target, rule.Consumes);
            if (carried <= 0f) return false;
            if (rule.OncePerCast && !FirstSpend(seed, target)) return false;
            if (!rule.LeavesMark)
            {
                // The whole mark goes; MaxPoints only limits what the reaction makes of it.
                target.Stats.SetStatus(SpellMarks.ToStatus(rule.Consumes), 0f, false);
            }
            return true;
        }

        /// <summary>
        /// Fires a reaction that was spent during the pass, by its effect.
        /// </summary>
        internal static void Fire(SpellRuntime runtime, SpellHitResolver hits, Unit caster, Unit target,
            in ActiveEmission source, in Reaction rule, float amount, Vector3 point)
        {
            if (hits == null || amount <= 0f) return;
            // A MaxPoints of 0 sets no limit.
            float points = rule.MaxPoints > 0f ? Mathf.Min(amount, rule.MaxPoints) : amount;
            switch (rule.Effect)
            {
                case ReactionEffect.Convert:
                    Convert(target, caster, in source, in rule, points, point);
                    break;

                case ReactionEffect.Chain:
                    Chain(hits, caster, target, in source, in rule, point);
                    break;

                case ReactionEffect.Detonate:
                    Detonate(hits, caster, target, in source, in rule, points, point);
                    break;
            }
        }

        /// <summary>
        /// Where a spell of this element lands, the liquid its rules set off goes up: fire sets
        /// alight the poison lying there.
        /// </summary>
        internal static void Arrive(SpellRuntime runtime, in ActiveEmission e, Unit caster, Vector3 point)
        {
            if (e.NoReaction) return;
            Reaction[] all = SpellReactions.All;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Trigger != e.Element || all[i].LiquidReach <= 0f) continue;
                LightPools(point, in all[i]);
            }
        }

        // The spent mark becomes the produced one at its rate and cap, and the rule's puddles are
        // laid where the hit was.
        private static void Convert(Unit target, Unit caster, in ActiveEmission source, in Reaction rule,
            float points, Vector3 point)
        {
            float produced = points * rule.ProducePerPoint;
            // A MaxProduced of 0 sets no cap.
            if (rule.MaxProduced > 0f && produced > rule.MaxProduced) produced = rule.MaxProduced;
            // For example, 50 chill gives 30 soak; 150 chill is held to 100 points and gives 60.
            if (target != null && rule.Produces != MarkKind.None && produced > 0f)
            {
                SpellMarks.Apply(target, rule.Produces, produced, caster);
            }
            SpellLiquid.Pour(rule.Produces, rule.Puddles, point, source.Seed);
        }

        // Hop from body to body along those carrying the mark, each hop weaker than the last.
        private static void Chain(SpellHitResolver hits, Unit caster, Unit target, in ActiveEmission source,
            in Reaction rule, Vector3 point)
        {
            // Every strike needs a caster, so a reaction whose caster is gone strikes nothing.
            if (caster == null || rule.ChainHops <= 0) return;
            Visited.Clear();
            if (target != null) Visited.Add(target);
            Vector3 from = target != null ? target.transform.position + Vector3.up * ChestHeight : point;
            float damage = source.Damage;
            for (int hop = 0; hop < rule.ChainHops; hop++)
            {
                Unit next = SpellChain.Nearest(from, rule.ChainRange, rule.Consumes, Visited);
                if (next == null) break;
                Visited.Add(next);
                // With a falloff of 0.6, 12 damage hops on as 7.2, 4.3 and 2.6.
                damage *= rule.ChainFalloff;
                if (damage <= 0f) break;
                Vector3 at = next.transform.position + Vector3.up * ChestHeight;
                ActiveEmission arc = Reacting(in source, rule.DamageAs, damage, from);
                hits.StrikeUnit(next, caster, in arc, at);
                SpellBeamVfx.Push(from, at, rule.DamageAs, damage);
                from = at;
            }
        }

        // A burst that grows with the points spent, then the liquid around it, then, under the
        // catalyst oath, an echo in every body it reached that carries the same mark.
        private static void Detonate(SpellHitResolver hits, Unit caster, Unit target, in ActiveEmission source,
            in Reaction rule, float points, Vector3 point)
        {
            if (caster == null) return;
            float damage = points * rule.DamagePerPoint;
            float radius = rule.BaseRadius + rule.RadiusPerPoint * points;
            // For example, 15 points give 52.5 damage over 1.5 + 2.0 = 3.5 m, which is also the cap.
            if (rule.MaxRadius > 0f && radius > rule.MaxRadius) radius = rule.MaxRadius;
            ActiveEmission burst = Reacting(in source, rule.DamageAs, damage, point);
            if (damage > 0f)
            {
                if (radius > 0f)
                {
                    hits.StrikeReaction(point, radius, in burst, caster);
                }
                else if (target != null)
                {
                    // A burst with no size is a catalyst's echo: it hurts only the body it is in.
                    hits.StrikeUnit(target, caster, in burst, point);
                }
            }
            if (rule.LiquidReach > 0f) LightPools(point, in rule);
            if (radius <= 0f || (source.Flags & CastFlags.Catalyst) == 0) return;

            hits.CopyStruck(Struck);
            // The echo is the same rule at half strength, with no size and no liquid, so it hurts
            // only the body it is in and sets off nothing further.
            Reaction echo = rule;
            echo.DamagePerPoint *= EchoStrength;
            echo.BaseRadius = 0f;
            echo.RadiusPerPoint = 0f;
            echo.MaxRadius = 0f;
            echo.LiquidReach = 0f;
            for (int i = 0; i < Struck.Count; i++)
            {
                Unit other = Struck[i];
                if (other == null || other == target || other == caster || other.isPlayer ||
                    !other.IsHostileTo(FactionIds.Player)) continue;
                if (!other.IsAlive && !rule.ReachesTheDead) continue;
                float carried = SpellMarks.Read(other, rule.Consumes);
                if (carried <= 0f || !Spend(other, rule, source.Seed)) continue;
                hits.QueueReaction(in echo, carried, other.transform.position + Vector3.up * ChestHeight,
                    caster, in source, other);
            }
            Struck.Clear();
        }

        // Sets alight the pools of the rule's mark within its reach of a point.
        private static void LightPools(Vector3 point, in Reaction rule)
        {
            int found = SpellLiquid.ConsumePools(point, rule.LiquidReach, rule.Consumes, Pools);
            for (int i = 0; i < found; i++)
            {
                SpellFire.Light(Pools[i], in rule, PoolHops);
            }
        }

        // A reaction's own blow: the rule's element and damage, with no mark, push or reaction, so
        // it never sets off another.
        private static ActiveEmission Reacting(in ActiveEmission source, ElementKind element, float damage,
            Vector3 from)
        {
            ActiveEmission blow = source;
            blow.Element = element;
            blow.Damage = damage;
            blow.Origin = from;
            blow.Mark = MarkKind.None;
            blow.MarkAmount = 0f;
            blow.Push = 0f;
            blow.NoReaction = true;
            return blow;
        }

        // Whether a live water pool, the game's or the mod's, lies under the body's feet.
        private static bool StandsInWater(Unit target)
        {
            int found = Physics.OverlapSphereNonAlloc(target.transform.position, FeetReach, Feet, -1,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < found; i++)
            {
                Collider hit = Feet[i];
                BloodDecal decal = hit != null ? hit.GetComponentInParent<BloodDecal>() : null;
                if (decal == null || !decal.gameObject.activeInHierarchy || decal.data == null ||
                    decal.data.statusToApply == null || decal.data.value == 0f) continue;
                if (decal.data.statusToApply.id == EntityAttributes.Wet) return true;
            }
            return false;
        }

        private static bool FirstSpend(uint seed, Unit target)
        {
            float now = Time.time;
            // Pairs older than 30 s are forgotten once more than 256 are held.
            if (Spent.Count > 256)
            {
                Forget.Clear();
                foreach (KeyValuePair<long, float> entry in Spent)
                    if (now - entry.Value > 30f) Forget.Add(entry.Key);
                for (int i = 0; i < Forget.Count; i++) Spent.Remove(Forget[i]);
            }
            // The uint cast stops a negative id from sign-extending over the seed.
            long key = ((long)seed << 32) | (uint)target.GetInstanceID();
            if (Spent.ContainsKey(key)) return false;
            Spent[key] = now;
            return true;
        }
    }
}
