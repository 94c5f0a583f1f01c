/*
 * Holds spell definitions in a dictionary keyed by SpellKey and fills one with a built-in sample
 * set. Add filters and stores entries, while TryGet and Get read them back, by key or by a plain
 * string that is wrapped into a key first. CreateSample is the only code here that calls Add: it
 * builds a fresh catalog and registers projectile, transform, payload, flag and segment spells,
 * including a channelled lightning beam that has Reach instead of Speed. The catalog's only state
 * is the dictionary, and every lookup reads the same one.
 */
using System.Collections.Generic;

namespace UnholyRites.Spells
{
    // Every spell the game knows, keyed by its stable SpellKey. Lookups
    // return null for keys the catalog has never heard of.
    public sealed class SpellCatalog : ISpellSource
    {
        /// <summary>
        /// Holds at most one definition per key, because Add writes through the indexer rather than
        /// calling Dictionary.Add.
        /// </summary>
        private readonly Dictionary<SpellKey, SpellDefinition> _spells = new Dictionary<SpellKey, SpellDefinition>();

        /// <summary>
        /// A live view over the dictionary's values, not a copy. Calling Add while a caller is
        /// still enumerating it makes the enumeration throw InvalidOperationException.
        /// </summary>
        public IEnumerable<SpellDefinition> All => _spells.Values;

        /// <summary>
        /// Registers a definition under its own Key. Input that cannot be stored is dropped without
        /// an error, so callers get no signal that nothing was added.
        /// </summary>
        public void Add(SpellDefinition definition)
        {
            // A null definition, or one whose key fails IsValid, is skipped. Without this check a
            // null would throw on reading Key, and an invalid key would still be stored.
            if (definition == null || !definition.Key.IsValid) return;
            // A second definition with the same key replaces the first instead of throwing. The
            // last Add for a key wins.
            _spells[definition.Key] = definition;
        }

        /// <summary>
        /// Returns false on a miss, and definition is then left at its default value, so callers
        /// should test the bool before using the output.
        /// </summary>
        public bool TryGet(SpellKey key, out SpellDefinition definition)
        {
            return _spells.TryGetValue(key, out definition);
        }

        /// <summary>
        /// Gives string-based access for callers that hold only a key name. The string goes through
        /// the SpellKey constructor, and no IsValid check is made here.
        /// </summary>
        public SpellDefinition Get(string key)
        {
            // The bool result of TryGetValue is discarded on purpose. On a miss the out variable
            // keeps its default, which is what gets returned.
            _spells.TryGetValue(new SpellKey(key), out SpellDefinition definition);
            return definition;
        }

        /// <summary>
        /// Builds a new catalog on each call, so callers never share instances. All key strings
        /// below are distinct, so no sample entry overwrites another.
        /// </summary>
        public static SpellCatalog CreateSample()
        {
            SpellCatalog c = new SpellCatalog();

            // A straight-flying fire projectile with sphere collision. Its BaseCost and Damage are
            // both 20.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("fireball"), DisplayName = "Fireball", Category = SpellCategory.Projectile, BaseCost = 20f,
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Fire, Motion = MotionKind.Straight, Collision = CollisionKind.Sphere,
                    Visual = VisualKind.Motes, Damage = 20f, Speed = 30f, Scale = 0.4f, Lifetime = 4f
                }
            });

            // Cheaper than Fireball (12 against 20) and faster (45 against 30). It uses point
            // collision and applies a Chill mark of 20.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("frostbolt"), DisplayName = "Frostbolt", Category = SpellCategory.Projectile, BaseCost = 12f,
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Frost, Motion = MotionKind.Straight, Collision = CollisionKind.Point,
                    Visual = VisualKind.Motes, Damage = 12f, Speed = 45f, Scale = 0.25f, Lifetime = 3f,
                    Mark = MarkKind.Chill, MarkAmount = 20f
                }
            });

            // An arcing poison projectile that applies a Poison mark of 12. It is the only sample
            // entry that sets Spill, with a value of 3.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("venom"), DisplayName = "Venom Flask", Category = SpellCategory.Projectile, BaseCost = 16f,
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Poison, Motion = MotionKind.Arc, Collision = CollisionKind.Sphere,
                    Visual = VisualKind.Motes, Damage = 10f, Speed = 22f, Scale = 0.35f, Lifetime = 5f,
                    Mark = MarkKind.Poison, MarkAmount = 12f, Spill = 3
                }
            });

            // The costliest sample spell at BaseCost 120. It is the only one with Bursts set, and
            // it deals 80 damage along an arc.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("meteor"), DisplayName = "Meteor", Category = SpellCategory.Projectile, BaseCost = 120f,
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Explosive, Bursts = true, Motion = MotionKind.Arc, Collision = CollisionKind.Sphere,
                    Visual = VisualKind.Cluster, Damage = 80f, Speed = 18f, Scale = 1.4f, Lifetime = 8f
                }
            });

            // A point-targeted, anchored dark zone with no Motion or Speed. Its 9-second Lifetime
            // spans fifteen 0.6-second tick intervals (9 / 0.6 = 15).
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("sigil"), DisplayName = "Withering Sigil", Category = SpellCategory.Projectile, BaseCost = 60f,
                Targeting = TargetingKind.Point, CastTime = 0.8f,
                Delivery = new DeliverySpec { Kind = DeliveryKind.Anchored },
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Dark, Collision = CollisionKind.Sphere, Visual = VisualKind.Cluster,
                    Pattern = VoxelPattern.Sigil, Damage = 12f, Scale = 3.2f, Lifetime = 9f, TickInterval = 0.6f
                }
            });

            // A transform rather than a projectile, so it has no BaseCost of its own. It pairs the
            // Deliver kind with Descend delivery, a 1-second arrival delay and a height of 28, and
            // its cost multiplier is 1.35.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("skyfall"), DisplayName = "Skyfall", Category = SpellCategory.Transform,
                Targeting = TargetingKind.Point, CastTime = 0.6f,
                Transform = new TransformSpec
                {
                    Kind = TransformKind.Deliver, Delivery = DeliveryKind.Descend,
                    ArrivalDelay = 1.0f, ArrivalHeight = 28f, CostMultiplier = 1.35f
                }
            });

            // Shares the Amplify kind with Empower but has a bigger damage multiplier (2.2 against
            // 1.6) and a cost multiplier of 1.0 instead of 1.5. In exchange it takes a 2.5-second
            // cast and sets SparesBeams and Stand.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("ritual"), DisplayName = "Ritual", Category = SpellCategory.Transform,
                CastTime = 2.5f,
                Transform = new TransformSpec
                {
                    Kind = TransformKind.Amplify, DamageMultiplier = 2.2f, ScaleMultiplier = 1.4f,
                    SpeedMultiplier = 1.0f, CostMultiplier = 1.0f, SparesBeams = true, Stand = true
                }
            });

            // A Multiply transform whose MultiplyFactor is 2, with no cost change.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("split"), DisplayName = "Split", Category = SpellCategory.Transform,
                Transform = new TransformSpec { Kind = TransformKind.Multiply, MultiplyFactor = 2, CostMultiplier = 1.0f }
            });

            // An Amplify with a quick cast, since no CastTime is set. Damage is multiplied by 1.6,
            // scale by 1.25 and cost by 1.5.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("empower"), DisplayName = "Empower", Category = SpellCategory.Transform,
                Transform = new TransformSpec
                {
                    Kind = TransformKind.Amplify, DamageMultiplier = 1.6f, ScaleMultiplier = 1.25f,
                    SpeedMultiplier = 1.0f, CostMultiplier = 1.5f
                }
            });

            // Payload entries carry only a trigger and a cost multiplier of 1.0. This one uses
            // OnHit.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("onhit"), DisplayName = "On Hit", Category = SpellCategory.Payload,
                Payload = new PayloadSpec { Trigger = PayloadTrigger.OnHit, CostMultiplier = 1.0f }
            });

            // The same shape as On Hit, with the OnMiss trigger.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("onmiss"), DisplayName = "On Miss", Category = SpellCategory.Payload,
                Payload = new PayloadSpec { Trigger = PayloadTrigger.OnMiss, CostMultiplier = 1.0f }
            });

            // The same shape again, with the OnKill trigger.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("onkill"), DisplayName = "On Kill", Category = SpellCategory.Payload,
                Payload = new PayloadSpec { Trigger = PayloadTrigger.OnKill, CostMultiplier = 1.0f }
            });

            // Flag entries set only Flag. They have no cost, projectile or transform data.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("catalyst"), DisplayName = "Catalyst", Category = SpellCategory.Flag,
                Flag = CastFlags.Catalyst
            });

            // Internal spells carry no base cost.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("stake"), DisplayName = "Sigil Stake", Category = SpellCategory.Projectile, Internal = true,
                BaseCost = 0f, Targeting = TargetingKind.Point, Delivery = new DeliverySpec { Kind = DeliveryKind.Anchored },
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Holy, Collision = CollisionKind.None, Visual = VisualKind.Cluster,
                    Pattern = VoxelPattern.Sigil, Damage = 0f, Scale = 0.8f, Lifetime = 20f
                }
            });

            // Internal, with zero damage like Sigil Stake, but it arcs like Venom Flask at speed
            // 20 and has sphere collision.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("vial"), DisplayName = "Sealed Vial", Category = SpellCategory.Projectile, Internal = true,
                BaseCost = 0f,
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Holy, Motion = MotionKind.Arc, Collision = CollisionKind.Sphere,
                    Visual = VisualKind.Motes, Damage = 0f, Speed = 20f, Scale = 0.3f, Lifetime = 5f
                }
            });

            // A flag-only entry that carries CastFlags.Nail.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("nail"), DisplayName = "Nail", Category = SpellCategory.Flag,
                Flag = CastFlags.Nail
            });

            // A flag-only entry that carries CastFlags.Vigil.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("vigil"), DisplayName = "Vigil", Category = SpellCategory.Flag,
                Flag = CastFlags.Vigil
            });

            // A flag-only entry that carries CastFlags.BloodRite.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("bloodrite"), DisplayName = "Blood Rite", Category = SpellCategory.Flag,
                Flag = CastFlags.BloodRite
            });

            // A flag-only entry that carries CastFlags.Spare.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("spare"), DisplayName = "Spare", Category = SpellCategory.Flag,
                Flag = CastFlags.Spare
            });

            // A flag-only entry that carries CastFlags.Stitch.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("stitch"), DisplayName = "Stitch", Category = SpellCategory.Flag,
                Flag = CastFlags.Stitch
            });

            // A transform that sets only the Blood kind and a neutral cost multiplier of 1.0.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("blood"), DisplayName = "Blood Price", Category = SpellCategory.Transform,
                Transform = new TransformSpec { Kind = TransformKind.Blood, CostMultiplier = 1.0f }
            });

            // Anchored, with no Targeting set, and AtCaster is true. It deals no damage: MarkOnly
            // applies Blind 10 over a 9-unit scale, across three 0.2-second intervals in its
            // 0.6-second life, and FlashesCaster is 1.5.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("radiance"), DisplayName = "Radiance", Category = SpellCategory.Projectile, BaseCost = 35f,
                Delivery = new DeliverySpec { Kind = DeliveryKind.Anchored },
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Holy, Collision = CollisionKind.Sphere, Visual = VisualKind.Cluster,
                    Pattern = VoxelPattern.Burst, Damage = 0f, Scale = 9f, Lifetime = 0.6f, TickInterval = 0.2f,
                    Mark = MarkKind.Blind, MarkAmount = 10f, MarkOnly = true, AtCaster = true, FlashesCaster = 1.5f
                }
            });

            // A point-targeted anchored zone that deals no damage and applies only Fear 40. Its
            // 8-second life spans sixteen 0.5-second intervals.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("sanctuary"), DisplayName = "Sanctuary", Category = SpellCategory.Projectile, BaseCost = 45f,
                Targeting = TargetingKind.Point, CastTime = 0.6f,
                Delivery = new DeliverySpec { Kind = DeliveryKind.Anchored },
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Holy, Collision = CollisionKind.Sphere, Visual = VisualKind.Cluster,
                    Pattern = VoxelPattern.Sigil, Damage = 0f, Scale = 3.0f, Lifetime = 8f, TickInterval = 0.5f,
                    Mark = MarkKind.Fear, MarkAmount = 40f, MarkOnly = true
                }
            });

            // A straight point-collision bolt that deals only 1 damage, so its Stone mark of 10
            // carries the effect. It is the only sample entry with Alone set.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("stone"), DisplayName = "Stone Seal", Category = SpellCategory.Projectile, BaseCost = 40f,
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Holy, Motion = MotionKind.Straight, Collision = CollisionKind.Point,
                    Visual = VisualKind.Motes, Damage = 1f, Speed = 35f, Scale = 0.3f, Lifetime = 3f,
                    Mark = MarkKind.Stone, MarkAmount = 10f, Alone = true
                }
            });

            // A dark bolt that deals 6 damage. Its Hex MarkAmount of 100 is the largest mark
            // amount in the sample set.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("hex"), DisplayName = "Hex", Category = SpellCategory.Projectile, BaseCost = 20f,
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Dark, Motion = MotionKind.Straight, Collision = CollisionKind.Point,
                    Visual = VisualKind.Motes, Damage = 6f, Speed = 40f, Scale = 0.25f, Lifetime = 3f,
                    Mark = MarkKind.Hex, MarkAmount = 100f
                }
            });

            // Mirrors Hex in damage, scale and lifetime, but it is holy, faster at 45, and applies
            // Brand 35.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("brand"), DisplayName = "Brand", Category = SpellCategory.Projectile, BaseCost = 18f,
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Holy, Motion = MotionKind.Straight, Collision = CollisionKind.Point,
                    Visual = VisualKind.Motes, Damage = 6f, Speed = 45f, Scale = 0.25f, Lifetime = 3f,
                    Mark = MarkKind.Brand, MarkAmount = 35f
                }
            });

            // The only Segment entry. It sets no cost or spec object, just a key, a name and a
            // category.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("next"), DisplayName = "Next", Category = SpellCategory.Segment
            });

            // Concussion and Gather share the Knockback kind and differ only in the sign of Push:
            // 1 here and -1 for Gather.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("concussion"), DisplayName = "Concussion", Category = SpellCategory.Transform,
                Transform = new TransformSpec { Kind = TransformKind.Knockback, Push = 1, CostMultiplier = 1.0f }
            });

            c.Add(new SpellDefinition
            {
                Key = new SpellKey("gather"), DisplayName = "Gather", Category = SpellCategory.Transform,
                Transform = new TransformSpec { Kind = TransformKind.Knockback, Push = -1, CostMultiplier = 1.0f }
            });

            // Pierce, Bounce and Pulse each set only their TransformKind and a cost multiplier of
            // 1.0.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("pierce"), DisplayName = "Pierce", Category = SpellCategory.Transform,
                Transform = new TransformSpec { Kind = TransformKind.Pierce, CostMultiplier = 1.0f }
            });

            c.Add(new SpellDefinition
            {
                Key = new SpellKey("bounce"), DisplayName = "Bounce", Category = SpellCategory.Transform,
                Transform = new TransformSpec { Kind = TransformKind.Bounce, CostMultiplier = 1.0f }
            });

            c.Add(new SpellDefinition
            {
                Key = new SpellKey("pulse"), DisplayName = "Pulse", Category = SpellCategory.Transform,
                Transform = new TransformSpec { Kind = TransformKind.Pulse, CostMultiplier = 1.0f }
            });

            // Sets Otherwise instead of a Trigger, which sets it apart from the other three
            // payload entries.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("else"), DisplayName = "Else", Category = SpellCategory.Payload,
                Payload = new PayloadSpec { Otherwise = true, CostMultiplier = 1.0f }
            });

            // The only entry with RaiseDelay, set to 0.9. Its cost multiplier of 1.9 is the
            // highest among the sample transforms.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("raise"), DisplayName = "Raise", Category = SpellCategory.Transform,
                Transform = new TransformSpec { Kind = TransformKind.Raise, RaiseDelay = 0.9f, CostMultiplier = 1.9f }
            });

            // A Sacrifice transform with a cost multiplier of 1.15, the smallest above 1.0 among
            // the sample transforms.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("grave_goods"), DisplayName = "Grave Goods", Category = SpellCategory.Transform,
                Transform = new TransformSpec { Kind = TransformKind.Sacrifice, CostMultiplier = 1.15f }
            });

            // Channelled beam.
            c.Add(new SpellDefinition
            {
                Key = new SpellKey("lightning"), DisplayName = "Lightning", Category = SpellCategory.Projectile, BaseCost = 34f,
                Projectile = new ProjectileArchetype
                {
                    Element = ElementKind.Electric, Collision = CollisionKind.Sphere, Visual = VisualKind.Motes,
                    Pattern = VoxelPattern.Beam, Channelled = true, Damage = 12f, TickInterval = 0.2f,
                    Reach = 20f, Scale = 0.45f, Mark = MarkKind.Shock, MarkAmount = 45f
                }
            });

            // Returns the populated catalog. The last entry registered is the channelled Lightning
            // beam, which ticks every 0.2 seconds for 12 damage and applies a Shock mark of 45.
            return c;
        }
    }
}
