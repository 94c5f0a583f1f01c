/*
 * Turns a compiled cast plan into active emissions in the spell runtime, along with the purely
 * visual emissions that surround a cast. Cast checks and spends mana, registers the plan with the
 * payload table, records the cast, then builds one emission per plan entry. CastPayload does the
 * same for a payload table entry, without mana. Build maps an emission's archetype and delivery
 * onto an ActiveEmission, choosing origin and axes by delivery kind and adjusting timing for
 * descending and raising emissions. BeginWindup and Culminate add the sigil, vortex, column and
 * wisp effects around a cast, and SpellScale derives sizes and voxel counts from a single clamped
 * power value.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Mathematics;
using UnholyRites.Spells.Runtime;

namespace UnholyRites.Spells.Casting
{
    public static class SpellCaster
    {
        /// <summary>
        /// Seconds that wisps linger past the cast time.
        /// </summary>
        private const float WispTail = 2.4f;
        /// <summary>
        /// Lifetime after the raise point for a raising emission in a ritual plan.
        /// </summary>
        private const float ReleaseLife = 0.8f;
        /// <summary>
        /// XOR salt that gives wisp and impact emissions seeds distinct from their parent's.
        /// </summary>
        private const uint WispSalt = 2654435769u;

        public static CastResult Cast(CastPlan plan, SpellRuntime runtime, ManaPool mana, PayloadTable payloads, in CastTarget target, uint seed, float now, float voxelDensity = 1f, CastAuthority authority = default)
        {
            if (plan == null || plan.EmissionCount == 0)
                return CastResult.NothingToCast;
            // A null mana pool skips the cost entirely.
            if (mana != null && !mana.CanAfford(plan.ManaCost))
                return CastResult.NotEnoughMana;
            // The TryConsume result is ignored; the CanAfford check above is what gates the cast.
            if (mana != null) mana.TryConsume(plan.ManaCost);

            // Build passes this base to PayloadTable.Resolve for the hit, miss and kill slots; it
            // is 0 when there is no table.
            int basePayloadSlot = payloads != null ? payloads.Register(plan) : 0;
            // The cast is noted before any emission is added, so it is recorded even if the
            // runtime accepts none of them.
            RecentCasts.Note(seed, basePayloadSlot, in authority, plan.Flags, now);

            for (int i = 0; i < plan.EmissionCount; i++)
            {
                Emission emission = plan.Emissions[i];
                // Ritual plans pass alreadyDrawn, which turns raising emissions into short release
                // bursts instead of delayed raises.
                ActiveEmission built = Build(in emission, in target, seed, now, voxelDensity, i, Weight(in emission), basePayloadSlot, plan.IsRitual);
                built.SuppressDamage = authority.SuppressDamage;
                built.CasterSlot = authority.CasterSlot;
                built.LocalCast = authority.Mine;
                built.Flags = plan.Flags;
                // When the runtime refuses an emission, the loop stops and later emissions with
                // their extras are dropped, yet the result is still Fired and the mana is already
                // spent.
                if (!runtime.TryAdd(in built)) break;
                // Build gives every Descend emission a delay of at least 1 second, so each one
                // gets a burst timed for its arrival.
                if (built.Delivery == DeliveryKind.Descend && built.ArrivalDelay > 0f)
                    QueueImpact(runtime, in built, seed, now, voxelDensity);
                // Ritual plans get no per-emission wisps here.
                if (built.Raises && !plan.IsRitual)
                    AddWisps(runtime, in built, seed, voxelDensity);
            }
            return CastResult.Fired;
        }

        public static void CastPayload(in PayloadTable.Entry payload, SpellRuntime runtime, in CastTarget target, uint seed, float now, float voxelDensity, CastAuthority authority, PayloadTable table = null, int ignoreUnit = 0, uint castSeed = 0, CastFlags flags = CastFlags.None)
        {
            System.Collections.Generic.IReadOnlyList<Emission> emissions = payload.Emissions;
            // A null or empty payload adds nothing.
            if (emissions == null || emissions.Count == 0) return;
            for (int i = 0; i < emissions.Count; i++)
            {
                // alreadyDrawn is not passed, so raising payload emissions always use the
                // delayed-raise timing.
                ActiveEmission built = Build(emissions[i], in target, seed, now, voxelDensity, i, Weight(emissions[i]), payload.BaseSlot);
                built.SuppressDamage = authority.SuppressDamage;
                built.CasterSlot = authority.CasterSlot;
                built.LocalCast = authority.Mine;
                built.IgnoreUnit = ignoreUnit;
                // Overwrites the CastSeed that Build set from seed; the default is 0.
                built.CastSeed = castSeed;
                built.Flags = flags;
                // A refusal here ends the whole call.
                if (!runtime.TryAdd(in built)) return;
                if (built.Delivery == DeliveryKind.Descend && built.ArrivalDelay > 0f)
                    QueueImpact(runtime, in built, seed, now, voxelDensity);
                // Unlike Cast, wisps are added for every raising payload emission.
                if (built.Raises)
                    AddWisps(runtime, in built, seed, voxelDensity);
            }
        }

        private static float Weight(in Emission emission)
        {
            // The sum feeds SpellScale.Power and ImpactRadius; a cost of 45 plus 15 carried gives
            // 60, which is power 1.
            return emission.Cost + emission.Carried;
        }

        private static ActiveEmission Build(in Emission emission, in CastTarget target, uint seed, float now, float voxelDensity, int index, float weight, int payloadBaseSlot, bool alreadyDrawn = false)
        {
            ProjectileArchetype visual = emission.Archetype;
            DeliverySpec delivery = emission.Delivery;
            float3 mainColor, coreColor;
            SpellPresentation.Colors(visual.Element, out mainColor, out coreColor);
            // Raising emissions replace the element's colours with the raised pair.
            if (emission.Raises) SpellPresentation.RaisedColors(out mainColor, out coreColor);
            // A non-positive archetype scale falls back to 0.30, just as lifetime falls back to 3
            // seconds below.
            float scale = visual.Scale > 0f ? visual.Scale : 0.30f;

            // The per-emission seed mixes the index into the cast seed with unchecked wraparound,
            // so sibling emissions differ, while CastSeed keeps the unmixed seed. HitRadius equals
            // the scale for sphere collision and is 0.08 otherwise.
            var built = new ActiveEmission
            {
                Delivery = delivery.Kind,
                Motion = visual.Motion,
                Pattern = visual.Pattern,
                Speed = visual.Speed,
                BirthTime = now,
                Lifetime = visual.Lifetime > 0f ? visual.Lifetime : 3f,
                Scale = scale,
                Color = mainColor,
                CoreColor = coreColor,
                ArrivalDelay = delivery.ArrivalDelay,
                ArrivalHeight = delivery.ArrivalHeight,
                VoxelCount = SpellPresentation.VoxelCount(visual.Visual, scale, voxelDensity),
                Power = SpellScale.Power(weight),
                Collision = visual.Collision,
                Element = visual.Element,
                Voice = visual.Voice,
                Damage = visual.Damage,
                Mark = visual.Mark,
                MarkAmount = visual.MarkAmount,
                Spill = visual.Spill,
                Bursts = visual.Bursts,
                MarkOnly = visual.MarkOnly,
                HitRadius = visual.Collision == CollisionKind.Sphere ? scale : 0.08f,
                // Baked at build so projectiles and their impact resolve at the same size.
                ImpactRadius = SpellScale.ImpactRadius(scale, weight),
                Seed = seed ^ unchecked((uint)(index * 0x9E3779B1)),
                HitSlot = PayloadTable.Resolve(emission.HitSlot, payloadBaseSlot),
                MissSlot = PayloadTable.Resolve(emission.MissSlot, payloadBaseSlot),
                KillSlot = PayloadTable.Resolve(emission.KillSlot, payloadBaseSlot),
                KillBudget = emission.Kills,
                HitsLeft = emission.Hits,
                PierceLeft = emission.Pierces,
                BounceLeft = emission.Bounces,
                Push = emission.Push,
                CastSeed = seed,
            };
            // Ticking anchored emissions get their first tick one interval after birth and a hit
            // radius equal to the scale, whatever the collision kind.
            if (delivery.Kind == DeliveryKind.Anchored && visual.TickInterval > 0f)
            {
                built.TickInterval = visual.TickInterval;
                built.NextTickAge = visual.TickInterval;
                built.HitRadius = scale;
            }

            float3 origin;
            // Forward emissions take their whole launch frame from CastGeometry.Resolve and return
            // here, so the descend and raise handling below never applies, and built.Raises stays
            // false for them.
            if (delivery.Kind == DeliveryKind.Forward)
            {
                LaunchFrame frame = CastGeometry.Resolve(in emission, target.Origin, target.Direction, seed);
                built.Origin = frame.Origin;
                built.Direction = frame.Direction;
                built.Right = frame.Right;
                built.Up = frame.Up;
                return built;
            }

            // Others land on the target point if there is one, or else 8 units along the aim from
            // the origin.
            origin = target.HasPoint ? target.Point : target.Origin + target.Direction * 8f;
            if (visual.AtCaster)
            {
                float3 facing = new float3(target.Direction.x, 0f, target.Direction.z);
                // Flattened facing, 1.2 units behind and 1.5 below; origin (0,2,0) aiming along +Z
                // gives (0,0.5,-1.2). When the aim is straight up or down, normalizesafe yields
                // zero and only the drop applies.
                origin = target.Origin - math.normalizesafe(facing) * 1.2f + new float3(0f, -1.5f, 0f);
            }

            built.Origin = CastGeometry.ResolveGroundOffset(in emission, origin);
            // Non-forward emissions use a fixed frame pointing straight down, with right along +X
            // and up along +Z.
            built.Direction = new float3(0f, -1f, 0f);
            built.Right = new float3(1f, 0f, 0f);
            built.Up = new float3(0f, 0f, 1f);

            if (delivery.Kind == DeliveryKind.Descend)
            {
                // Defaults of 25 units of height and a 1 second delay; Cast and CastPayload rely
                // on the delay being positive.
                if (built.ArrivalHeight <= 0f) built.ArrivalHeight = 25f;
                if (built.ArrivalDelay <= 0f) built.ArrivalDelay = 1f;
                // The first tick comes one interval after arrival, and the lifetime grows by the
                // delay; with a delay of 1 and an interval of 0.5, the first tick is at age 1.5
                // and a lifetime of 3 becomes 4.
                if (visual.TickInterval > 0f && !emission.Raises)
                {
                    built.TickInterval  = visual.TickInterval;
                    built.NextTickAge   = built.ArrivalDelay + visual.TickInterval;
                    built.HitRadius     = scale;
                    built.Lifetime     += built.ArrivalDelay;
                }
            }
            if (emission.Raises)
            {
                built.Raises = true;
                built.Consumes = emission.Consumes;
                // Descending, the spell has to arrive before bodies rise beneath it.
                float held = delivery.Kind == DeliveryKind.Descend ? built.ArrivalDelay : 0f;
                // The ritual release is a fading burst that raises at arrival and lives 0.8 s past
                // it; a 1 s descent gives RaiseAge 1 and lifetime 1.8.
                if (alreadyDrawn)
                {
                    built.Pattern = VoxelPattern.Burst;
                    built.Intensity = IntensityCurve.FadeOut;
                    built.GrowDuration = 0f;
                    built.Lifetime = held + ReleaseLife;
                    built.RaiseAge = held;
                }
                else
                {
                    // Grows until arrival plus RaiseDelay and then lives at least the afterglow
                    // past that point.
                    built.RaiseAge = held + emission.RaiseDelay;
                    built.GrowDuration = built.RaiseAge;
                    built.Lifetime = math.max(built.Lifetime, built.RaiseAge + SpellCompiler.RaiseAfterglow);
                }
            }
            return built;
        }

        public static void BeginWindup(CastPlan plan, SpellRuntime runtime, in CastTarget target, uint seed, float now, int groupId, bool followsCaster, float voxelDensity = 1f)
        {
            // Casts of 0.05 s or less get no windup.
            if (plan == null || plan.CastTime <= 0.05f) return;
            bool aimed = target.HasPoint;
            // Aimed casts gather at the target point, the rest at the caster.
            float3 anchor = aimed ? target.Point : target.Caster;
            if (plan.Raises)
            {
                SpellPresentation.RaisedColors(out float3 raisedMain, out float3 raisedCore);
                BuildWindup(plan, runtime, in target, seed, now, groupId, followsCaster, voxelDensity, raisedMain, raisedCore, aimed, anchor, raised: true);
                return;
            }
            // Colours come from the first emission's element, or Arcane when the plan is empty.
            SpellPresentation.Colors((plan.EmissionCount > 0 ? plan.Emissions[0].Archetype.Element : ElementKind.Arcane), out float3 main, out float3 core);
            BuildWindup(plan, runtime, in target, seed, now, groupId, followsCaster, voxelDensity, main, core, aimed, anchor, raised: false);
        }

        private static void BuildWindup(CastPlan plan, SpellRuntime runtime, in CastTarget target, uint seed, float now, int groupId, bool followsCaster, float voxelDensity, float3 main, float3 core, bool aimed, float3 anchor, bool raised)
        {
            // Power from the plan's total cost scales the voxel count of every windup emission.
            float power = SpellScale.Power(plan.TotalCost);
            // A Glyph for raising plans, otherwise a Sigil, building up over the whole cast time;
            // it follows the caster only when unaimed. The TryAdd result is ignored.
            runtime.TryAdd(new ActiveEmission
            {
                Delivery = DeliveryKind.Anchored,
                Pattern = raised ? VoxelPattern.Glyph : VoxelPattern.Sigil,
                Intensity = IntensityCurve.BuildUp,
                Origin = anchor,
                BirthTime = now,
                Lifetime = plan.CastTime,
                GrowDuration = plan.CastTime,
                Scale = SpellScale.SigilRadius(plan),
                Color = main,
                CoreColor = core,
                VoxelCount = SpellScale.Voxels(700f, power, voxelDensity),
                Seed = seed ^ 0x51ED270Bu,
                GroupId = groupId,
                FollowsCaster = followsCaster && !aimed,
                Consumes = raised && plan.Consumes,
                LocalCast = followsCaster,
            });
            // Raising plans get wisps instead of the vortex.
            if (raised)
            {
                runtime.TryAdd(BuildWisps(plan, anchor, seed, now, voxelDensity, groupId, followsCaster && !aimed));
                return;
            }
            // The converging vortex appears only for aimed casts.
            if (!aimed) return;
            runtime.TryAdd(new ActiveEmission
            {
                Delivery = DeliveryKind.Anchored,
                Pattern = VoxelPattern.Converge,
                Intensity = IntensityCurve.BuildUp,
                Origin = anchor,
                BirthTime = now,
                Lifetime = plan.CastTime,
                GrowDuration = plan.CastTime,
                Scale = SpellScale.VortexRadius(plan),
                Color = core,
                CoreColor = core,
                VoxelCount = SpellScale.Voxels(400f, power, voxelDensity),
                Seed = seed ^ 0x2545F491u,
                GroupId = groupId,
            });
        }

        public static void Culminate(CastPlan plan, SpellRuntime runtime, in CastTarget target, uint seed, float now, bool followsCaster, float voxelDensity = 1f)
        {
            // An empty plan adds nothing, so plan.Emissions[0] below is always valid.
            if (plan == null || plan.EmissionCount == 0) return;
            bool aimed = target.HasPoint;
            float3 anchor = aimed ? target.Point : target.Caster;
            bool raised = plan.Raises;
            float3 main, core;
            if (raised)
                SpellPresentation.RaisedColors(out main, out core);
            else
                SpellPresentation.Colors(plan.Emissions[0].Archetype.Element, out main, out core);

            // A descending cast's arrival belongs with its finish, not with its beginning.
            float descend = 0f, height = 0f;
            // Keeps the longest arrival delay and the greatest height among the descending
            // emissions.
            for (int i = 0; i < plan.EmissionCount; i++)
            {
                DeliverySpec d = plan.Emissions[i].Delivery;
                if (d.Kind != DeliveryKind.Descend) continue;
                descend = math.max(descend, d.ArrivalDelay);
                height = math.max(height, d.ArrivalHeight);
            }
            // A delay of 1.2 with zero height gives fall 14 and held 1.55; with no descent, held
            // is 0.9.
            float fall = height > 0f ? height : 14f;
            float held = descend > 0f ? descend + 0.35f : 0.9f;
            float power = SpellScale.Power(plan.TotalCost);

            // The column appears only for aimed descending casts, at the target point and fall
            // units tall.
            if (aimed && descend > 0f)
                runtime.TryAdd(new ActiveEmission
                {
                    Delivery = DeliveryKind.Anchored,
                    Pattern = VoxelPattern.Column,
                    Intensity = IntensityCurve.FadeOut,
                    Origin = target.Point,
                    BirthTime = now,
                    Lifetime = held,
                    GrowDuration = 0.18f,
                    Scale = SpellScale.BeamThickness(plan),
                    ArrivalHeight = fall,
                    Color = core,
                    CoreColor = new float3(1f, 1f, 1f),
                    VoxelCount = SpellScale.Voxels(800f, power, voxelDensity),
                    Seed = seed ^ 0x7F4A7C15u,
                });

            if (raised)
            {
                // Born one cast time in the past, so the wisps are already fully grown and have
                // 2.4 s of life left.
                runtime.TryAdd(BuildWisps(plan, anchor, seed, now - plan.CastTime, voxelDensity, 0, followsCaster && !aimed));
                return;
            }
            // Non-raising casts end with a fading sigil lasting at least 1.2 s that appears at
            // full size almost at once.
            runtime.TryAdd(new ActiveEmission
            {
                Delivery = DeliveryKind.Anchored,
                Pattern = VoxelPattern.Sigil,
                Intensity = IntensityCurve.FadeOut,
                Origin = anchor,
                BirthTime = now,
                Lifetime = math.max(held, 1.2f),
                GrowDuration = 0.001f,
                Scale = SpellScale.SigilRadius(plan),
                Color = main,
                CoreColor = core,
                VoxelCount = SpellScale.Voxels(500f, power, voxelDensity),
                Seed = seed ^ 0x51ED270Bu,
                FollowsCaster = followsCaster && !aimed,
            });
        }

        /// <summary>
        /// Shared by the windup and the finish: the wisps grow over the cast time and then fade
        /// over WispTail seconds.
        /// </summary>
        private static ActiveEmission BuildWisps(CastPlan plan, float3 anchor, uint seed, float birth, float voxelDensity, int groupId, bool followsCaster)
        {
            SpellPresentation.RaisedWispColors(out float3 main, out float3 core);
            return new ActiveEmission
            {
                Delivery = DeliveryKind.Anchored,
                Pattern = VoxelPattern.Wisp,
                Intensity = IntensityCurve.FadeOut,
                Origin = anchor,
                BirthTime = birth,
                Lifetime = plan.CastTime + WispTail,
                GrowDuration = plan.CastTime,
                Scale = SpellScale.SigilRadius(plan),
                Color = main,
                CoreColor = core,
                Power = SpellScale.Power(plan.TotalCost),
                VoxelCount = SpellScale.Voxels(150f, SpellScale.Power(plan.TotalCost), voxelDensity),
                Seed = seed ^ WispSalt,
                GroupId = groupId,
                FollowsCaster = followsCaster,
            };
        }

        /// <summary>
        /// A damage-suppressed companion that copies the rite's frame and timing, with a fifth of
        /// its voxels but at least 12; 100 voxels gives 20, and 40 gives 12.
        /// </summary>
        private static void AddWisps(SpellRuntime runtime, in ActiveEmission rite, uint seed, float voxelDensity)
        {
            SpellPresentation.RaisedWispColors(out float3 main, out float3 core);
            runtime.TryAdd(new ActiveEmission
            {
                Delivery = DeliveryKind.Anchored,
                Pattern = VoxelPattern.Wisp,
                Intensity = IntensityCurve.FadeOut,
                Origin = rite.Origin,
                Direction = rite.Direction,
                Right = rite.Right,
                Up = rite.Up,
                BirthTime = rite.BirthTime,
                Lifetime = rite.Lifetime,
                Scale = rite.Scale,
                Color = main,
                CoreColor = core,
                Power = rite.Power,
                GrowDuration = rite.RaiseAge,
                VoxelCount = math.max(12, rite.VoxelCount / 5),
                Seed = rite.Seed ^ WispSalt,
                CasterSlot = rite.CasterSlot,
                SuppressDamage = true,
                FollowsCaster = rite.FollowsCaster,
            });
        }

        /// <summary>
        /// Born at now plus the delay, so the burst appears on arrival. Its voxel count is 900
        /// times the density, clamped to 150..4000, so a density of 0.1 gives 150.
        /// </summary>
        private static void QueueImpact(SpellRuntime runtime, in ActiveEmission arrival, uint seed, float now, float voxelDensity)
        {
            runtime.TryAdd(new ActiveEmission
            {
                Delivery = DeliveryKind.Anchored,
                Pattern = VoxelPattern.Burst,
                Intensity = IntensityCurve.FadeOut,
                Origin = arrival.Origin,
                BirthTime = now + arrival.ArrivalDelay,
                Lifetime = 0.55f,
                Scale = arrival.ImpactRadius > 0f ? arrival.ImpactRadius : 3f + arrival.Scale * 2f,
                Power = arrival.Power,
                Color = arrival.Color,
                CoreColor = new float3(1f, 1f, 1f),
                VoxelCount = (int)math.clamp(900f * voxelDensity, 150f, 4000f),
                Seed = arrival.Seed ^ WispSalt,
            });
        }
    }

    // One weight ties polish to consequence, so a fizzle reads as cheap and a rite as heavy.
    public static class SpellScale
    {
        /// <summary>
        /// The total cost that yields a power of exactly 1.
        /// </summary>
        private const float ReferenceCost = 60f;
        private const float ReferenceDamage = 60f;

        public static float Power(float totalCost)
        {
            // A square-root curve clamped to 0.5..4; a cost of 240 gives 2, a cost of 15 or less
            // gives 0.5, and 960 or more gives 4.
            return math.clamp(math.sqrt(math.max(totalCost, 0f) / ReferenceCost), 0.5f, 4f);
        }

        public static float PowerFromDamage(float damage)
        {
            // The same curve as Power, measured against damage instead of cost.
            return math.clamp(math.sqrt(math.max(damage, 0f) / ReferenceDamage), 0.5f, 4f);
        }

        public static float SigilRadius(CastPlan plan)
        {
            // A null plan counts as cost 0, so power 0.5 and a radius of 1.75.
            return 0.9f + 1.7f * Power(plan != null ? plan.TotalCost : 0f);
        }

        public static float VortexRadius(CastPlan plan)
        {
            return SigilRadius(plan) * 1.9f;
        }

        public static float BeamThickness(CastPlan plan)
        {
            // At power 1 the thickness is 1.45.
            return 0.7f + 0.75f * Power(plan != null ? plan.TotalCost : 0f);
        }

        // The radius of the impact a projectile leaves behind.
        public static float ImpactRadius(float projectileScale, float totalCost)
        {
            // Power is narrowed to 0.7..2.2 here; a scale of 0.3 at cost 60 gives (1.4 + 0.66) × 1
            // = 2.06.
            return (1.4f + projectileScale * 2.2f) * math.clamp(Power(totalCost), 0.7f, 2.2f);
        }

        public static int Voxels(float baseCount, float power, float density)
        {
            // Power is clamped to 0.6..2.6, density to 0.1..8, and the result to 60..5000 before
            // truncation; a base of 150 at power 0.5 uses 0.6 and gives 90.
            return (int)math.clamp(baseCount * math.clamp(power, 0.6f, 2.6f) * math.clamp(density, 0.1f, 8f), 60f, 5000f);
        }
    }
}
