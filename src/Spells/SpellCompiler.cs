/*
 * Compiles a list of spell definitions into a CastPlan: the emissions the cast fires, their mana
 * and health cost, the cast time, the targeting and a text summary. Partition first splits the
 * program into a tree of phases: a root phase, plus one child phase for each payload trigger (on
 * hit, on miss, on kill) that it opens. BuildPhase then turns each phase's projectile spells into
 * working emissions and applies the later transform spells to them in order. Compile prunes phases
 * whose effects cannot take place and resolves costs from the leaves up, so each parent can charge
 * for what its children carry. Finish and BuildSummary then produce the plan and its text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnholyRites.Spells
{
    /// <summary>
    /// Stateless; every working list, phase tree and counter lives only for one Compile call, so
    /// calls do not share state.
    /// </summary>
    public static class SpellCompiler
    {
        /// <summary>
        /// Upper bound on emissions per phase; BuildPhase and the Multiply transform stop adding
        /// here and set the truncated flag that the summary reports as "capped at".
        /// </summary>
        public const int MaxEmissions = 512;
        /// <summary>
        /// Caps how many times a ticking ground emission can trigger its on-hit or on-kill payload;
        /// Pulse holds Pulses at one below this, so 1 + Pulses never exceeds it.
        /// </summary>
        public const int MaxGroundHits = 4;

        /// <summary>
        /// Pierce sets this many pass-throughs; with one initial hit, Budget then gives a forward
        /// projectile 3 on-hit triggers.
        /// </summary>
        public const int PierceCount = 2;
        /// <summary>
        /// Used here only in summary text: Percent(1 - 0.7) renders as "losing 30% each time".
        /// </summary>
        public const float PierceFalloff = 0.7f;
        public const float PierceSurcharge = 1.2f;

        /// <summary>
        /// Bounce gives this many bounces; they only take effect for forward, non-channelled,
        /// non-bursting projectiles with straight, arc or homing motion.
        /// </summary>
        public const int BounceCount = 2;
        public const float BounceSurcharge = 1.2f;

        /// <summary>
        /// Resolve stores a push of +1 or -1 multiplied by this, so an Emission carries 6, -6 or 0.
        /// </summary>
        public const float KnockbackPower = 6f;
        public const float KnockbackSurcharge = 1.15f;

        /// <summary>
        /// Fallbacks that the Deliver transform uses when it switches to Descend and the spell
        /// gives no positive delay or height.
        /// </summary>
        public const float DefaultArrivalDelay = 1f;
        public const float DefaultArrivalHeight = 26f;

        /// <summary>
        /// The raise delay a Raise transform uses when its own is not positive; a raising emission
        /// lives for the delay plus the afterglow, so with defaults 0.9 + 1.1 = 2.0 seconds.
        /// </summary>
        public const float DefaultRaiseDelay = 0.9f;
        public const float RaiseAfterglow = 1.1f;

        /// <summary>
        /// Ceiling that Clamp applies to the "up to N more once triggered" figure, so the estimate
        /// over deep payload trees stays bounded.
        /// </summary>
        const long MaxReportedPotential = 1000000;

        /// <summary>
        /// Order matters: phases are built, pruned, given their cast time, then resolved from the
        /// highest index down. Add always appends a child after its parent, so a parent's index is
        /// always lower than its children's. The pruning loop can therefore read a parent's Dropped
        /// flag before deciding on a child, and the reverse loop has each child's cost ready before
        /// its parent reads it.
        /// </summary>
        public static CastPlan Compile(IReadOnlyList<SpellDefinition> program, ISpellSource spells)
        {
            // A null or empty program never reaches Partition; the caller gets the shared empty
            // plan.
            if (program == null || program.Count == 0)
            {
                return CastPlan.Empty;
            }

            bool truncated = false;
            Omitted omitted = new Omitted();
            CastFlags flags = CastFlags.None;
            // The omitted and flags values set above are replaced here by Partition's out
            // parameters; from this point they hold what Partition recorded.
            List<Phase> phases = Partition(program, out omitted, out flags);

            for (int p = 0; p < phases.Count; p++)
            {
                BuildPhase(phases[p], spells, ref truncated);
                // Only phase 0 counts as the carrier phase, so an Alone emission can survive only
                // there; in every payload phase all Alone emissions are removed and counted.
                omitted.NotAlone += LeaveOutNotAlone(phases[p].Working, p == 0);
            }
            // Whether the cast is a held beam depends only on the root phase: one channelled
            // emission there makes the whole cast a beam.
            bool beam = AnyChannelled(phases[0].Working);

            if (beam)
            {
                // A beam keeps only its channelled root emissions; RemoveAll returns how many
                // others were removed, and that count becomes the "left out" note.
                omitted.FromBeam = phases[0].Working.RemoveAll(delegate (WorkingEmission e) { return !e.Archetype.Channelled; });

                for (int p = 1; p < phases.Count; p++)
                {
                    // Every payload phase is dropped under a beam, but the note is raised only if
                    // one of them actually held spells.
                    omitted.PayloadsBehindBeam |= phases[p].Spells.Count > 0;
                    phases[p].Dropped = true;
                }
            }
            else
            {
                // Runs in index order, so each parent's Dropped state is final before its children
                // are checked; dropping a parent cascades down the whole subtree.
                for (int p = 1; p < phases.Count; p++)
                {
                    Phase phase = phases[p];
                    Phase parent = phases[phase.Parent];
                    if (parent.Dropped)
                    {
                        phase.Dropped = true;
                        continue;
                    }

                    // Channelled emissions cannot be carried as payloads; they are removed from
                    // each surviving payload phase and counted.
                    omitted.BeamsInPayloads += phase.Working.RemoveAll(delegate (WorkingEmission e) { return e.Archetype.Channelled; });
                    // A payload emptied here casts nothing; it is flagged as cutting off spells
                    // only if it has child branches of its own.
                    if (phase.Working.Count == 0)
                    {
                        phase.Dropped = true;
                        omitted.CutOffBehindEmpty |= phase.HitChild >= 0 || phase.MissChild >= 0 || phase.KillChild >= 0;
                    }
                    else if (!AnyCanTake(parent.Working, phase.Trigger))
                    {
                        // The trigger cannot fire if no parent emission has a budget for it, for
                        // example on miss below emissions that are all called down without ticks.
                        // OnHit and OnKill both report as the hit case.
                        phase.Dropped = true;
                        if (phase.Trigger != PayloadTrigger.OnMiss) omitted.HitThatCannotHappen = true; else omitted.MissThatCannotHappen = true;
                    }
                }
            }

            // Adds cast time, targeting and stance from the projectile spells whose emissions
            // survived; transform spells were already counted during BuildPhase.
            for (int p = 0; p < phases.Count; p++)
            {
                if (!phases[p].Dropped)
                {
                    phases[p].CollectSurvivors();
                }
            }

            // Checks the root and then whichever branch has the longer chant, so the stands flag
            // follows the slowest path the cast can take.
            if (StandsIn(phases, 0))
            {
                flags |= CastFlags.Stands;
            }

            // Total cast time along the longest path through the surviving phase tree; see Chant.
            float chant = Chant(phases, 0);
            TargetingKind targeting = phases[0].Targeting;

            // Maps phase index to payload slot: surviving payload phases get slots 1, 2, ... in
            // index order. Slot 0 and dropped phases mean "no payload", which is why Branches uses
            // 0 for an absent branch.
            int[] remap = new int[phases.Count];
            List<int> survivors = new List<int>();
            for (int p = 1; p < phases.Count; p++)
            {
                if (!phases[p].Dropped)
                {
                    survivors.Add(p);
                    // Slot k+1 corresponds to payloads[k], so the PayloadPlan array index is
                    // always the slot minus one.
                    remap[p] = survivors.Count;
                }
            }

            // Per-phase total and health cost after the phase's own cost multiplier, filled only
            // for surviving payload phases and read by BranchesOf when the parent is resolved.
            float[] charged = new float[phases.Count];
            float[] chargedBlood = new float[phases.Count];
            PayloadPlan[] payloads = new PayloadPlan[survivors.Count];
            // Walks from the highest index down so that every child is resolved before its parent.
            // For example, phases 0 to 3 with 2 and 3 under 1 resolve 3, 2, then 1; the root is
            // resolved later in Finish.
            for (int k = survivors.Count - 1; k >= 0; k--)
            {
                int p = survivors[k];
                Phase phase = phases[p];
                float total;
                float spent;
                List<Emission> emissions = Resolve(phase.Working, BranchesOf(phases, phase, remap, charged, chargedBlood), out total, out spent);
                // A non-positive phase multiplier counts as 1; for example, a total of 12 with a
                // multiplier of 0.5 charges the parent 6 for each trigger.
                charged[p] = Positive(phase.CostMultiplier) * total;
                chargedBlood[p] = Positive(phase.CostMultiplier) * spent;
                payloads[k] = new PayloadPlan(phase.Trigger, emissions, charged[p], DepthOf(phases, p));
            }

            // Keys cover every non-null program entry, including segment, flag and payload spells
            // that emit nothing.
            List<SpellKey> keys = new List<SpellKey>(program.Count);
            for (int i = 0; i < program.Count; i++)
            {
                if (program[i] != null)
                {
                    keys.Add(program[i].Key);
                }
            }

            // The root phase is resolved inside Finish with its surviving branches;
            // MoreBelow(phases, 0) gives the capped count of extra emissions the triggers could
            // add.
            return Finish(keys.ToArray(), phases[0].Working, payloads, BranchesOf(phases, phases[0], remap, charged, chargedBlood), MoreBelow(phases, 0), truncated, spells, targeting, chant, beam, omitted, flags);
        }

        /// <summary>
        /// Returns how many times one emission can fire a payload with the given trigger; 0 means
        /// it can never fire. Resolve multiplies the child's cost by this, and MoreBelow multiplies
        /// the child's emission count by it.
        /// </summary>
        static int Budget(DeliverySpec delivery, ProjectileArchetype archetype, int pulses, int pierces, PayloadTrigger trigger)
        {
            // Anchored emissions, and called-down emissions that tick, sit on the ground and hit
            // repeatedly rather than once.
            bool anchored = delivery.Kind == DeliveryKind.Anchored || (delivery.Kind == DeliveryKind.Descend && archetype.TickInterval > 0f);

            // Kills are counted the same way as hits, since a kill can come only from a hit.
            if (trigger == PayloadTrigger.OnHit || trigger == PayloadTrigger.OnKill)
            {
                if (!anchored)
                {
                    // A forward projectile that neither channels nor bursts can hit once and then
                    // once for each pierce; for example, Pierces 2 gives 3.
                    if (delivery.Kind == DeliveryKind.Forward && !archetype.Channelled && !archetype.Bursts)
                    {
                        return 1 + pierces;
                    }

                    return 1;
                }

                // A ground emission that never ticks deals no hits, so on-hit and on-kill payloads
                // behind it are pruned in Compile.
                if (archetype.TickInterval <= 0f)
                {
                    return 0;
                }

                // One hit plus one for each pulse; for example, Pulses 3 gives min(4, 4) = 4.
                return Math.Min(1 + pulses, MaxGroundHits);
            }

            // On miss: anything that is not a plain called-down emission can miss once. A
            // called-down emission without ticks always lands, so it gets 0.
            if (delivery.Kind != DeliveryKind.Descend || anchored)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// True as soon as one carrier has a non-zero budget for the trigger; an empty carrier list
        /// returns false.
        /// </summary>
        static bool AnyCanTake(List<WorkingEmission> carriers, PayloadTrigger trigger)
        {
            for (int i = 0; i < carriers.Count; i++)
            {
                if (Budget(carriers[i].Delivery, carriers[i].Archetype, carriers[i].Pulses, carriers[i].Pierces, trigger) > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects slot, charged cost and health cost for each live child branch; absent or
        /// dropped branches keep slot 0 and zero cost. The charged arrays must already hold the
        /// children's values, which the reverse loop in Compile ensures.
        /// </summary>
        static Branches BranchesOf(List<Phase> phases, Phase phase, int[] slotOf, float[] charged, float[] chargedBlood)
        {
            Branches branches = new Branches();

            if (phase.HitChild >= 0 && !phases[phase.HitChild].Dropped)
            {
                branches.HitSlot = slotOf[phase.HitChild];
                branches.HitCost = charged[phase.HitChild];
                branches.HitBlood = chargedBlood[phase.HitChild];
            }

            if (phase.MissChild >= 0 && !phases[phase.MissChild].Dropped)
            {
                branches.MissSlot = slotOf[phase.MissChild];
                branches.MissCost = charged[phase.MissChild];
                branches.MissBlood = chargedBlood[phase.MissChild];
            }

            if (phase.KillChild >= 0 && !phases[phase.KillChild].Dropped)
            {
                branches.KillSlot = slotOf[phase.KillChild];
                branches.KillCost = charged[phase.KillChild];
                branches.KillBlood = chargedBlood[phase.KillChild];
            }

            return branches;
        }

        /// <summary>
        /// Cast time of a phase plus its longest branch. Hit and kill can both happen, so they add;
        /// miss is the alternative. For example, a phase of 0.5 with hit 0.3, kill 0.2 and miss 0.4
        /// gives 0.5 + max(0.5, 0.4) = 1.0.
        /// </summary>
        static float Chant(List<Phase> phases, int index)
        {
            Phase phase = phases[index];
            return phase.CastTime + Math.Max(ChantOf(phases, phase.HitChild) + ChantOf(phases, phase.KillChild), ChantOf(phases, phase.MissChild));
        }

        /// <summary>
        /// Missing or dropped branches contribute no time; any other index recurses into Chant.
        /// </summary>
        static float ChantOf(List<Phase> phases, int index)
        {
            return index < 0 || phases[index].Dropped ? 0f : Chant(phases, index);
        }

        /// <summary>
        /// Upper bound on the emissions the payload tree below a phase can add. For each emission,
        /// the hit and kill counts add and compete with the miss count. For example, two forward
        /// emissions with 2 pierces, under an on-hit child of 4 emissions with no children, give 2
        /// × 3 × 4 = 24.
        /// </summary>
        static long MoreBelow(List<Phase> phases, int index)
        {
            Phase phase = phases[index];
            long hit = Through(phases, phase.HitChild);
            long miss = Through(phases, phase.MissChild);
            long kill = Through(phases, phase.KillChild);
            long total = 0;

            for (int i = 0; i < phase.Working.Count; i++)
            {
                WorkingEmission work = phase.Working[i];
                long hits = Budget(work.Delivery, work.Archetype, work.Pulses, work.Pierces, PayloadTrigger.OnHit) * hit;
                long falls = Budget(work.Delivery, work.Archetype, work.Pulses, work.Pierces, PayloadTrigger.OnMiss) * miss;
                long deaths = Budget(work.Delivery, work.Archetype, work.Pulses, work.Pierces, PayloadTrigger.OnKill) * kill;
                // Each partial sum is clamped, so the result never exceeds MaxReportedPotential.
                total = Clamp(total + Math.Max(Clamp(hits + deaths), falls));
            }

            return total;
        }

        /// <summary>
        /// A live child counts its own emissions plus everything below it; missing or dropped
        /// children count 0.
        /// </summary>
        static long Through(List<Phase> phases, int index)
        {
            return index < 0 || phases[index].Dropped ? 0 : Clamp(phases[index].Working.Count + MoreBelow(phases, index));
        }

        /// <summary>
        /// Number of parent links up to the root: 0 for the root, 1 for a payload directly below
        /// it, and so on. BuildSummary indents payload rows by twice this.
        /// </summary>
        static int DepthOf(List<Phase> phases, int index)
        {
            int depth = 0;
            while (phases[index].Parent >= 0)
            {
                index = phases[index].Parent;
                depth++;
            }

            return depth;
        }

        /// <summary>
        /// Removes emissions whose archetype is Alone and returns how many were removed. In the
        /// carrier phase one survives only if it is the single emission from its spell slot (not
        /// multiplied), is delivered forward and is not channelled; in payload phases none survive.
        /// </summary>
        static int LeaveOutNotAlone(List<WorkingEmission> working, bool carrierPhase)
        {
            // Allocated lazily, so phases without Alone archetypes skip the dictionary; the null
            // check below then returns 0 without scanning again.
            Dictionary<int, int> copies = null;
            for (int i = 0; i < working.Count; i++)
            {
                if (working[i].Archetype.Alone)
                {
                    if (copies == null) copies = new Dictionary<int, int>();
                    int seen;
                    copies.TryGetValue(working[i].Slot, out seen);
                    copies[working[i].Slot] = seen + 1;
                }
            }

            if (copies == null) return 0;
            // The copies count is per slot, so a Multiply that duplicated one Alone projectile
            // removes every copy of it.
            return working.RemoveAll(delegate (WorkingEmission e) { return e.Archetype.Alone && (!carrierPhase || copies[e.Slot] > 1 || e.Delivery.Kind != DeliveryKind.Forward || e.Archetype.Channelled); });
        }

        /// <summary>
        /// Dropped and absent phases never stand. Otherwise the phase itself must stand, or the
        /// branch with the longer chant must; ties go to the hit/kill side, where either child may
        /// stand.
        /// </summary>
        static bool StandsIn(List<Phase> phases, int index)
        {
            if (index < 0 || phases[index].Dropped)
            {
                return false;
            }

            Phase phase = phases[index];
            if (phase.Stands)
            {
                return true;
            }

            float hit = ChantOf(phases, phase.HitChild) + ChantOf(phases, phase.KillChild);
            float miss = ChantOf(phases, phase.MissChild);
            return hit >= miss ? StandsIn(phases, phase.HitChild) || StandsIn(phases, phase.KillChild) : StandsIn(phases, phase.MissChild);
        }

        static bool AnyChannelled(List<WorkingEmission> working)
        {
            for (int i = 0; i < working.Count; i++)
            {
                if (working[i].Archetype.Channelled)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits the flat program into phases. Flag spells only OR into the flags, payload spells
        /// open or switch phases, and every other spell joins the current phase. Phase 0 is always
        /// the root, and a new phase is always appended after its parent.
        /// </summary>
        static List<Phase> Partition(IReadOnlyList<SpellDefinition> program, out Omitted omitted, out CastFlags flags)
        {
            List<Phase> phases = new List<Phase> { new Phase() };
            int current = 0;
            bool currentHasProjectile = false;
            omitted = new Omitted();
            flags = CastFlags.None;

            for (int i = 0; i < program.Count; i++)
            {
                SpellDefinition spell = program[i];
                // Null entries and segment spells are skipped, but Compile still lists the keys of
                // segment spells.
                if (spell == null || spell.Category == SpellCategory.Segment)
                {
                    continue;
                }

                if (spell.Category == SpellCategory.Flag)
                {
                    flags |= spell.Flag;
                }
                else if (spell.Category == SpellCategory.Payload)
                {
                    // On success the new phase becomes current; currentHasProjectile resets, so a
                    // further trigger needs a projectile inside the new phase first.
                    int opened = spell.Payload.Otherwise ? OpenOtherwise(phases, current, spell) : OpenBranch(phases, current, currentHasProjectile, spell);
                    if (opened >= 0)
                    {
                        current = opened;
                        currentHasProjectile = false;
                    }
                    else if (spell.Payload.Otherwise)
                    {
                        omitted.UnpairedElse = true;
                    }
                }
                else
                {
                    // Any non-flag, non-payload spell joins the current phase; only projectiles
                    // allow a trigger to open after it.
                    currentHasProjectile |= spell.Category == SpellCategory.Projectile;
                    phases[current].Spells.Add(spell);
                }
            }

            return phases;
        }

        /// <summary>
        /// Opens a child for the trigger below the current phase. It returns -1 when the phase has
        /// no projectile yet or that trigger's child already exists; the payload is then ignored,
        /// and later spells stay in the current phase without any note.
        /// </summary>
        static int OpenBranch(List<Phase> phases, int current, bool currentHasProjectile, SpellDefinition spell)
        {
            Phase phase = phases[current];
            if (!currentHasProjectile || phase.Child(spell.Payload.Trigger) >= 0)
            {
                return -1;
            }

            // Only a trigger opened directly from the root can raise the root's targeting, and
            // only to a higher enum value.
            if (current == 0 && spell.Targeting > phase.Targeting)
            {
                phase.Targeting = spell.Targeting;
            }

            return Add(phases, current, spell.Payload.Trigger, spell);
        }

        /// <summary>
        /// Else switches to the opposite branch of the current phase's parent: on hit becomes on
        /// miss and on miss becomes on hit. The root and on-kill phases have no opposite, so -1 is
        /// returned and Partition records an unpaired Else.
        /// </summary>
        static int OpenOtherwise(List<Phase> phases, int current, SpellDefinition spell)
        {
            Phase phase = phases[current];
            if (phase.Parent < 0 || phase.Trigger == PayloadTrigger.OnKill)
            {
                return -1;
            }

            // Any trigger other than OnHit is treated as OnMiss here, and the OnKill case was
            // already rejected above.
            PayloadTrigger trigger = phase.Trigger == PayloadTrigger.OnHit ? PayloadTrigger.OnMiss : PayloadTrigger.OnHit;
            return phases[phase.Parent].Child(trigger) >= 0 ? -1 : Add(phases, phase.Parent, trigger, spell);
        }

        /// <summary>
        /// Creates a child phase and links it under its parent. Its cost multiplier and cast time
        /// come from the payload spell itself, with a negative cast time counted as 0.
        /// </summary>
        static int Add(List<Phase> phases, int parent, PayloadTrigger trigger, SpellDefinition spell)
        {
            Phase phase = new Phase
            {
                Parent = parent,
                Trigger = trigger,
                CostMultiplier = spell.Payload.CostMultiplier,
                CastTime = spell.CastTime > 0f ? spell.CastTime : 0f
            };
            phases.Add(phase);
            int index = phases.Count - 1;
            // The parent's link for this trigger is overwritten; callers check first that it was
            // still -1.
            phases[parent].SetChild(trigger, index);
            return index;
        }

        /// <summary>
        /// Walks the phase's spells in order. A transform affects only emissions already created
        /// before it, so a projectile listed after a transform is untouched by it. Slot records
        /// each projectile's position in Spells for later grouping.
        /// </summary>
        static void BuildPhase(Phase phase, ISpellSource source, ref bool truncated)
        {
            List<SpellDefinition> chain = phase.Spells;
            List<WorkingEmission> working = phase.Working;
            for (int s = 0; s < chain.Count; s++)
            {
                SpellDefinition spell = chain[s];
                if (spell.Category == SpellCategory.Projectile)
                {
                    // Once the phase holds 512 emissions, more projectiles are skipped; the
                    // truncated flag carries the cap into the summary.
                    if (working.Count >= MaxEmissions)
                    {
                        truncated = true;
                        continue;
                    }

                    // Each projectile starts as a single, unmodified emission with a cost
                    // multiplier of 1; transforms adjust the copy stored in the list.
                    working.Add(new WorkingEmission
                    {
                        Slot = s,
                        Source = spell.Key,
                        Archetype = spell.Projectile,
                        Delivery = spell.Delivery,
                        Formation = FormationKind.Single,
                        BaseCost = spell.BaseCost,
                        CostMultiplier = 1f
                    });
                    continue;
                }

                // Transform cast time, stance and targeting count even when nothing is left for
                // the transform to act on.
                phase.Collect(spell);
                // A transform before the first projectile has nothing to change and adds no
                // surcharge.
                if (working.Count == 0)
                {
                    continue;
                }

                // Applied in place: each case reads a struct copy, changes it and writes it back
                // by index.
                ApplyTransform(spell, working, source, ref truncated);
            }
        }

        /// <summary>
        /// Applies one transform to every emission in the phase so far. Cases that act only on some
        /// emissions record their indices in caught, so ApplySurcharge charges only those; a null
        /// caught means all of them are charged.
        /// </summary>
        static void ApplyTransform(SpellDefinition spell, List<WorkingEmission> working, ISpellSource spells, ref bool truncated)
        {
            TransformSpec transform = spell.Transform;
            List<int> caught = null;

            switch (transform.Kind)
            {
                case TransformKind.Multiply:
                {
                    // Factors of 1 or less mean one copy, so the list is unchanged. For example, 3
                    // emissions with factor 3 become A B C A B C A B C.
                    int copies = transform.MultiplyFactor > 1 ? transform.MultiplyFactor : 1;
                    int original = working.Count;
                    int wanted = original * copies;
                    // For example, 200 emissions × 3 = 600 is cut to 512, so the last cycle is
                    // partial and the plan is marked truncated.
                    if (wanted > MaxEmissions)
                    {
                        wanted = MaxEmissions;
                        truncated = true;
                    }

                    // Copies cycle through the originals by modulo and keep their Slot, which
                    // LeaveOutNotAlone and CollectSurvivors rely on to group them.
                    for (int i = original; i < wanted; i++)
                    {
                        working.Add(working[i % original]);
                    }

                    break;
                }

                case TransformKind.Amplify:
                {
                    // In beam-sparing mode, channelled emissions and emissions already stood by an
                    // earlier stand transform are skipped, and only the changed ones are
                    // surcharged.
                    if (transform.SparesBeams)
                    {
                        caught = new List<int>();
                    }

                    for (int i = 0; i < working.Count; i++)
                    {
                        WorkingEmission work = working[i];
                        if (transform.SparesBeams)
                        {
                            // Without SparesBeams every emission is changed, including channelled
                            // and stood ones.
                            if (work.Archetype.Channelled || (transform.Stand && work.Stood))
                            {
                                continue;
                            }

                            caught.Add(i);
                        }

                        if (transform.Stand)
                        {
                            work.Stood = true;
                        }

                        // A non-positive multiplier counts as 1, so a zero in the definition
                        // leaves damage, scale or speed unchanged.
                        work.Archetype.Damage *= Positive(transform.DamageMultiplier);
                        work.Archetype.Scale *= Positive(transform.ScaleMultiplier);
                        work.Archetype.Speed *= Positive(transform.SpeedMultiplier);
                        working[i] = work;
                    }

                    break;
                }

                case TransformKind.Convert:
                {
                    SpellDefinition target;
                    // If the target cannot be found or is not a projectile, the method returns
                    // before ApplySurcharge, so a failed conversion also adds no cost.
                    if (spells == null || !spells.TryGet(transform.ConvertTarget, out target) || target == null || target.Category != SpellCategory.Projectile)
                    {
                        return;
                    }

                    for (int i = 0; i < working.Count; i++)
                    {
                        WorkingEmission work = working[i];
                        // Source, archetype and base cost come from the target, and the stood mark
                        // is cleared; delivery, formation, pierces, bounces and Slot stay, so the
                        // emission still counts as the original spell slot.
                        work.Source = target.Key;
                        work.Archetype = target.Projectile;
                        work.Stood = false;
                        work.BaseCost = target.BaseCost;
                        working[i] = work;
                    }

                    break;
                }

                case TransformKind.Knockback:
                {
                    for (int i = 0; i < working.Count; i++)
                    {
                        WorkingEmission work = working[i];
                        // A push is set once; PushFirst records that it came before any pull,
                        // which Resolve uses to choose between them.
                        if (transform.Push > 0 && !work.Pushes)
                        {
                            work.Pushes = true;
                            // A push transform with Push of zero changes nothing here but is still
                            // surcharged, because caught stays null.
                            work.PushFirst = !work.Pulls;
                        }
                        else if (transform.Push < 0 && !work.Pulls)
                        {
                            work.Pulls = true;
                        }

                        working[i] = work;
                    }

                    break;
                }

                case TransformKind.Bounce:
                {
                    // Only emissions without bounces are changed and surcharged; a second Bounce
                    // has no effect on them and costs nothing.
                    caught = new List<int>();
                    for (int i = 0; i < working.Count; i++)
                    {
                        WorkingEmission work = working[i];
                        if (work.Bounces <= 0)
                        {
                            work.Bounces = BounceCount;
                            working[i] = work;
                            caught.Add(i);
                        }
                    }

                    break;
                }

                case TransformKind.Pierce:
                {
                    caught = new List<int>();
                    for (int i = 0; i < working.Count; i++)
                    {
                        WorkingEmission work = working[i];
                        if (work.Pierces <= 0)
                        {
                            work.Pierces = PierceCount;
                            working[i] = work;
                            caught.Add(i);
                        }
                    }

                    break;
                }

                case TransformKind.Pulse:
                {
                    for (int i = 0; i < working.Count; i++)
                    {
                        WorkingEmission work = working[i];
                        // For example, Pulses already at 3 stays at 3, so Budget never exceeds
                        // MaxGroundHits.
                        work.Pulses = Math.Min(work.Pulses + 1, MaxGroundHits - 1);
                        working[i] = work;
                    }

                    break;
                }

                case TransformKind.Shape:
                {
                    for (int i = 0; i < working.Count; i++)
                    {
                        WorkingEmission work = working[i];
                        work.Formation = transform.Formation;
                        working[i] = work;
                    }

                    break;
                }

                case TransformKind.Deliver:
                {
                    for (int i = 0; i < working.Count; i++)
                    {
                        WorkingEmission work = working[i];
                        work.Delivery.Kind = transform.Delivery;
                        if (transform.Delivery == DeliveryKind.Descend)
                        {
                            // Delay and height are set only when switching to Descend; other kinds
                            // keep whatever values the delivery already had.
                            work.Delivery.ArrivalDelay = transform.ArrivalDelay > 0f ? transform.ArrivalDelay : DefaultArrivalDelay;
                            work.Delivery.ArrivalHeight = transform.ArrivalHeight > 0f ? transform.ArrivalHeight : DefaultArrivalHeight;
                        }

                        working[i] = work;
                    }

                    break;
                }

                case TransformKind.Raise:
                {
                    caught = new List<int>();
                    for (int i = 0; i < working.Count; i++)
                    {
                        WorkingEmission work = working[i];
                        // Raise acts only on emissions on or called down to the ground that are
                        // dark and not already raising.
                        if (work.Delivery.Kind != DeliveryKind.Anchored && work.Delivery.Kind != DeliveryKind.Descend)
                        {
                            continue;
                        }

                        // An emission that already raises is skipped, so a second Raise neither
                        // changes it nor charges it again.
                        if (work.Archetype.Element != ElementKind.Dark || work.Raises)
                        {
                            continue;
                        }

                        work.Raises = true;
                        work.RaiseDelay = transform.RaiseDelay > 0f ? transform.RaiseDelay : DefaultRaiseDelay;
                        work.Archetype.Pattern = VoxelPattern.Rise;
                        // With damage and tick interval at 0, a raising anchored emission gets a
                        // hit budget of 0 in Budget, so on-hit payloads behind it are pruned as
                        // impossible.
                        work.Archetype.Damage = 0f;
                        work.Archetype.TickInterval = 0f;
                        // For example, a raise delay of 0.5 gives a lifetime of 0.5 + 1.1 = 1.6
                        // seconds.
                        work.Archetype.Lifetime = work.RaiseDelay + RaiseAfterglow;
                        working[i] = work;
                        caught.Add(i);
                    }

                    break;
                }

                case TransformKind.Blood:
                {
                    caught = new List<int>();
                    for (int i = 0; i < working.Count; i++)
                    {
                        WorkingEmission work = working[i];
                        // Channelled emissions are never marked to be paid in blood, and already
                        // marked ones are not charged again.
                        if (work.Blood || work.Archetype.Channelled)
                        {
                            continue;
                        }

                        work.Blood = true;
                        working[i] = work;
                        caught.Add(i);
                    }

                    break;
                }

                case TransformKind.Sacrifice:
                {
                    caught = new List<int>();
                    for (int i = 0; i < working.Count; i++)
                    {
                        WorkingEmission work = working[i];
                        // Sacrifice acts only on raising emissions that do not already consume.
                        if (work.Raises && !work.Consumes)
                        {
                            work.Consumes = true;
                            working[i] = work;
                            caught.Add(i);
                        }
                    }

                    break;
                }
            }

            // Every case that finishes normally reaches this, including kinds with no case above,
            // which only apply the surcharge to all emissions.
            ApplySurcharge(spell, working, caught);
        }

        /// <summary>
        /// Multiplies the transform's cost multiplier into the affected emissions. A multiplier of
        /// 1, or a non-positive one, which Positive turns into 1, changes nothing.
        /// </summary>
        static void ApplySurcharge(SpellDefinition spell, List<WorkingEmission> working, List<int> caught)
        {
            float fraction = Positive(spell.Transform.CostMultiplier);
            if (fraction == 1f)
            {
                return;
            }

            // A null caught means the transform applies to all emissions, for example Multiply,
            // whose new copies are charged too.
            if (caught == null)
            {
                for (int i = 0; i < working.Count; i++)
                {
                    WorkingEmission work = working[i];
                    work.CostMultiplier *= fraction;
                    working[i] = work;
                }

                return;
            }

            for (int i = 0; i < caught.Count; i++)
            {
                int index = caught[i];
                WorkingEmission work = working[index];
                work.CostMultiplier *= fraction;
                working[index] = work;
            }
        }

        /// <summary>
        /// Turns working emissions into final emissions and sums their mana cost and the part paid
        /// in health. The formation sizes are counted first so each emission can carry its index
        /// and the size of its group.
        /// </summary>
        static List<Emission> Resolve(List<WorkingEmission> working, Branches branches, out float total, out float blood)
        {
            // First pass: counts emissions per formation, so each one knows how many share its
            // formation even when they are spread through the list.
            Dictionary<FormationKind, int> sizes = new Dictionary<FormationKind, int>();
            for (int i = 0; i < working.Count; i++)
            {
                int current;
                sizes.TryGetValue(working[i].Formation, out current);
                sizes[working[i].Formation] = current + 1;
            }

            Dictionary<FormationKind, int> seen = new Dictionary<FormationKind, int>();
            List<Emission> emissions = new List<Emission>(working.Count);
            total = 0f;
            blood = 0f;

            for (int i = 0; i < working.Count; i++)
            {
                WorkingEmission work = working[i];
                int formationIndex;
                // The index within a formation follows list order: the first Ring emission is 0,
                // the next 1, and so on.
                seen.TryGetValue(work.Formation, out formationIndex);
                seen[work.Formation] = formationIndex + 1;

                // Pierces take effect only on forward, non-channelled, non-bursting emissions;
                // otherwise they are neither charged nor output.
                bool pierces = work.Pierces > 0 && work.Delivery.Kind == DeliveryKind.Forward && !work.Archetype.Channelled && !work.Archetype.Bursts;
                // Pulling applies only to emissions that are not delivered forward.
                bool pulls = work.Pulls && work.Delivery.Kind != DeliveryKind.Forward;
                // No damage means no knockback. A push wins unless an effective pull came first;
                // for example, pull then push gives -1 (PushFirst is false), and push then pull
                // gives +1.
                int push = work.Archetype.Damage <= 0f ? 0 : (work.Pushes && (!pulls || work.PushFirst)) ? 1 : (pulls ? -1 : 0);
                bool bounces = work.Bounces > 0 && work.Delivery.Kind == DeliveryKind.Forward && !work.Archetype.Channelled && !work.Archetype.Bursts && (work.Archetype.Motion == MotionKind.Straight || work.Archetype.Motion == MotionKind.Arc || work.Archetype.Motion == MotionKind.Homing);
                // For example, base 10 with multiplier 1, pierce and push gives 10 × 1.2 × 1.15 =
                // 13.8.
                float cost = work.BaseCost * work.CostMultiplier * (pierces ? PierceSurcharge : 1f) * (bounces ? BounceSurcharge : 1f) * (push != 0 ? KnockbackSurcharge : 1f);

                // Budgets are computed from the raw Pierces, which matches the pierce condition
                // above for forward projectiles.
                int hits = Budget(work.Delivery, work.Archetype, work.Pulses, work.Pierces, PayloadTrigger.OnHit);
                int falls = Budget(work.Delivery, work.Archetype, work.Pulses, work.Pierces, PayloadTrigger.OnMiss);
                int deaths = Budget(work.Delivery, work.Archetype, work.Pulses, work.Pierces, PayloadTrigger.OnKill);
                float hitCost = hits * branches.HitCost;
                float missCost = falls * branches.MissCost;
                // The kill cost counts only when a live kill branch exists; slot 0 means there is
                // none.
                float killCost = branches.KillSlot > 0 ? deaths * branches.KillCost : 0f;
                // Hit and miss exclude each other, so only the dearer one is charged; a kill adds
                // to it. For example, 3 hits × 5 = 15 against 1 miss × 8 = 8 gives 15 plus any
                // kill cost.
                float carried = Math.Max(hitCost, missCost) + killCost;
                total += cost + carried;

                // A blood emission pays for itself and all its payloads in health; otherwise only
                // the health cost inside the chosen branch and the kill branch is passed up.
                if (work.Blood)
                {
                    blood += cost + carried;
                }
                else if (carried > 0f)
                {
                    // Follows the same branch that the mana cost chose, with ties going to hit.
                    blood += hitCost >= missCost ? hits * branches.HitBlood : falls * branches.MissBlood;
                    if (killCost > 0f)
                    {
                        blood += deaths * branches.KillBlood;
                    }
                }

                // Slots are set only where the emission has a budget for that trigger, and Hits
                // and Kills are set only where a live branch exists.
                emissions.Add(new Emission
                {
                    Source = work.Source,
                    Archetype = work.Archetype,
                    Delivery = work.Delivery,
                    Formation = work.Formation,
                    FormationIndex = formationIndex,
                    FormationCount = sizes[work.Formation],
                    Cost = cost,
                    Carried = carried,
                    HitSlot = hits > 0 ? branches.HitSlot : 0,
                    Hits = hits > 0 && branches.HitSlot > 0 ? hits : 0,
                    Pierces = pierces ? work.Pierces : 0,
                    Bounces = bounces ? work.Bounces : 0,
                    Push = push * KnockbackPower,
                    MissSlot = falls > 0 ? branches.MissSlot : 0,
                    KillSlot = deaths > 0 ? branches.KillSlot : 0,
                    Kills = deaths > 0 && branches.KillSlot > 0 ? deaths : 0,
                    Raises = work.Raises,
                    RaiseDelay = work.RaiseDelay,
                    Consumes = work.Consumes
                });
            }

            return emissions;
        }

        /// <summary>
        /// An empty root gives either the shared empty plan or a "Nothing" plan whose summary lists
        /// why spells were left out.
        /// </summary>
        static CastPlan Finish(SpellKey[] keys, List<WorkingEmission> working, PayloadPlan[] payloads, Branches branches, long potential, bool truncated, ISpellSource spells, TargetingKind targeting, float castTime, bool beam, Omitted omitted, CastFlags flags)
        {
            if (working.Count == 0)
            {
                if (!omitted.Any)
                {
                    return CastPlan.Empty;
                }

                StringBuilder omittedSummary = new StringBuilder(SpellText.Get("ui.nothing", "Nothing"));
                AppendOmitted(omittedSummary, omitted);
                // The "Nothing" plan has zero cost, forward targeting, no keys, no payloads and no
                // flags, whatever flags the program set.
                return new CastPlan(new List<Emission>(), 0f, omittedSummary.ToString(), false, TargetingKind.Forward, 0f, null, null, 0f, CastFlags.None);
            }

            float totalCost;
            float bloodCost;
            // The root uses the same Resolve as payloads, but without a phase multiplier: the
            // total is the cast's full mana cost.
            List<Emission> emissions = Resolve(working, branches, out totalCost, out bloodCost);
            string summary = BuildSummary(emissions, payloads, potential, totalCost, truncated, spells, targeting, castTime, beam, omitted, bloodCost);
            return new CastPlan(emissions, totalCost, summary, truncated, targeting, castTime, keys, payloads, bloodCost, flags);
        }

        /// <summary>
        /// Builds a header line with the emission count, potential, cost, health part and cap; an
        /// optional line with cast time and point targeting; then one line per merged row and the
        /// omission notes.
        /// </summary>
        static string BuildSummary(List<Emission> emissions, PayloadPlan[] payloads, long potential, float totalCost, bool truncated, ISpellSource spells, TargetingKind targeting, float castTime, bool beam, Omitted omitted, float bloodCost)
        {
            StringBuilder body = new StringBuilder();

            // Root rows are not indented and have no trigger label; payload rows follow in slot
            // order, indented by depth.
            AppendRows(body, emissions, spells, 0, null, beam);
            for (int i = 0; i < payloads.Length; i++)
            {
                AppendRows(body, payloads[i].Emissions, spells, payloads[i].Depth, payloads[i].Trigger, false);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(SpellText.Get("ui.total", "Total")).Append(SpellText.Colon);
            sb.Append(emissions.Count.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(SpellText.Get("ui.emissions", emissions.Count == 1 ? "effect" : "effects"));

            // The potential is shown only when some live trigger could add emissions.
            if (potential > 0)
            {
                sb.Append(SpellText.Sep).Append(SpellText.Get("ui.trigger_more_before", "up to"));
                sb.Append(' ').Append(potential.ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append(SpellText.Get("ui.trigger_more_after", "more once triggered"));
            }

            // A beam's cost is shown per second held, not per cast.
            sb.Append(SpellText.Sep)
              .Append(totalCost.ToString("0.#", CultureInfo.InvariantCulture)).Append(' ')
              .Append(beam ? SpellText.Get("ui.mana_per_second", "mana per second held") : SpellText.Get("ui.mana", "mana"));
            if (bloodCost > 0f)
            {
                sb.Append(SpellText.OpenParen)
                  .Append(SpellText.Get("ui.paid_in_blood_before", ""))
                  .Append(bloodCost.ToString("0.#", CultureInfo.InvariantCulture)).Append(' ')
                  .Append(SpellText.Get("ui.paid_in_blood_after", "mana of it paid in health"))
                  .Append(SpellText.CloseParen);
            }

            if (truncated)
            {
                sb.Append(SpellText.OpenParen).Append(SpellText.Get("ui.capped", "capped at"));
                sb.Append(' ').Append(MaxEmissions.ToString(CultureInfo.InvariantCulture))
                  .Append(SpellText.CloseParen);
            }

            // Cast times of 0.05 s or less are not shown.
            if (castTime > 0.05f)
            {
                sb.Append('\n').Append(SpellText.Get("ui.cast_time", "Cast time")).Append(SpellText.Colon);
                sb.Append(castTime.ToString("0.#", CultureInfo.InvariantCulture)).Append(SpellText.Get("ui.seconds", "s"));
            }

            // Point targeting joins the cast-time line when there is one and starts a new line
            // otherwise.
            if (targeting == TargetingKind.Point)
            {
                sb.Append(castTime > 0.05f ? SpellText.Sep : "\n").Append(SpellText.Get("ui.targeting_point", "aimed at a point on the ground"));
            }

            // The trailing newline of the last row is trimmed so the omission notes follow
            // directly.
            sb.Append('\n').Append(body.ToString().TrimEnd('\n'));

            AppendOmitted(sb, omitted);

            return sb.ToString();
        }

        /// <summary>
        /// Adds one line for each recorded reason, in a fixed order; nothing is added when
        /// Omitted.Any is false.
        /// </summary>
        static void AppendOmitted(StringBuilder sb, Omitted omitted)
        {
            if (!omitted.Any)
            {
                return;
            }

            if (omitted.FromBeam > 0)
            {
                sb.Append('\n').Append(Format(
                      "ui.omitted_from_beam",
                      omitted.FromBeam == 1
                          ? "Left out, because a beam is held rather than fired: {0} effect"
                          : "Left out, because a beam is held rather than fired: {0} effects",
                      omitted.FromBeam));
            }

            if (omitted.PayloadsBehindBeam)
            {
                sb.Append('\n').Append(SpellText.Get("ui.beam_no_payload", "A beam can't carry spells: everything after On Hit, On Miss or On Kill is left out"));
            }

            if (omitted.BeamsInPayloads > 0)
            {
                sb.Append('\n').Append(Format(
                      "ui.omitted_payload_beam",
                      omitted.BeamsInPayloads == 1
                          ? "Left out, because a carried beam can't be held: {0} beam"
                          : "Left out, because a carried beam can't be held: {0} beams",
                      omitted.BeamsInPayloads));
            }

            if (omitted.NotAlone > 0)
            {
                sb.Append('\n').Append(SpellText.Get("ui.not_alone", "Left out and not charged: Stone Seal only works on its own, not split, called down, carried or in a beam"));
            }

            if (omitted.UnpairedElse)
            {
                sb.Append('\n').Append(SpellText.Get("ui.unpaired_else", "An Else with no On Hit or On Miss before it to pair with does nothing; the spells after it stay where they are"));
            }

            if (omitted.HitThatCannotHappen)
            {
                sb.Append('\n').Append(SpellText.Get("ui.omitted_hit_on_ground", "Left out and not charged: On Hit behind a ground sigil that deals no damage (such as a raising sigil) can never trigger"));
            }

            if (omitted.MissThatCannotHappen)
            {
                sb.Append('\n').Append(SpellText.Get("ui.omitted_miss_from_above", "Left out and not charged: On Miss behind something called down can never trigger, because it always lands"));
            }

            if (omitted.CutOffBehindEmpty)
            {
                sb.Append('\n').Append(SpellText.Get("ui.cut_off_behind_empty", "A trigger with nothing left to carry casts nothing, so the spells inscribed after it are left out too"));
            }
        }

        /// <summary>
        /// For example, 0.3 becomes "30".
        /// </summary>
        static string Percent(float fraction)
        {
            return Math.Round(fraction * 100f).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fills a localized template with invariant-culture formatting; the fallback is used where
        /// SpellText has no entry.
        /// </summary>
        static string Format(string key, string fallback, params object[] values)
        {
            return string.Format(CultureInfo.InvariantCulture, SpellText.Get(key, fallback), values);
        }

        /// <summary>
        /// Merges identical emissions into counted rows and writes one line for each row. The merge
        /// is a linear scan over the existing rows, so order follows the first appearance of each
        /// kind.
        /// </summary>
        static void AppendRows(StringBuilder sb, IReadOnlyList<Emission> emissions, ISpellSource spells, int depth, PayloadTrigger? trigger, bool beam)
        {
            List<SummaryRow> rows = new List<SummaryRow>();
            for (int i = 0; i < emissions.Count; i++)
            {
                Emission e = emissions[i];
                bool merged = false;
                // Rows match only when every displayed property is equal (see SummaryRow.Matches),
                // so formation members with the same stats merge into one row.
                for (int r = 0; r < rows.Count; r++)
                {
                    SummaryRow row = rows[r];
                    if (row.Matches(e))
                    {
                        row.Count++;
                        rows[r] = row;
                        merged = true;
                        break;
                    }
                }

                if (!merged)
                {
                    rows.Add(new SummaryRow
                    {
                        Source = e.Source,
                        Formation = e.Formation,
                        Damage = e.Archetype.Damage,
                        Mark = e.Archetype.Mark,
                        MarkAmount = e.Archetype.MarkAmount,
                        Spill = e.Archetype.Spill,
                        Bursts = e.Archetype.Bursts,
                        Hits = e.Hits,
                        Pierces = e.Pierces,
                        Bounces = e.Bounces,
                        Push = e.Push,
                        Motion = e.Archetype.Motion,
                        Delivery = e.Delivery.Kind,
                        Raises = e.Raises,
                        Consumes = e.Consumes,
                        TickInterval = e.Archetype.TickInterval,
                        Count = 1
                    });
                }
            }

            for (int i = 0; i < rows.Count; i++)
            {
                SummaryRow row = rows[i];
                // Indents two spaces per payload depth.
                sb.Append(' ', depth * 2);
                if (trigger.HasValue)
                {
                    sb.Append(SpellText.TriggerEach(trigger.Value)).Append(SpellText.Colon);
                }
                sb.Append(SpellText.Count(row.Count, SpellText.Spell(row.Source, DisplayNameOf(row.Source, spells))));
                if (row.Formation != FormationKind.Single)
                {
                    sb.Append(SpellText.OpenParen).Append(SpellText.Formation(row.Formation)).Append(SpellText.CloseParen);
                }
                // Payload rows say where the payload starts from; root rows name a non-forward
                // delivery, or a non-straight motion for forward ones.
                if (trigger.HasValue)
                {
                    sb.Append(SpellText.Sep).Append(PayloadOrigin(row.Delivery));
                    if (row.Delivery == DeliveryKind.Forward && row.Motion != MotionKind.Straight)
                    {
                        sb.Append(SpellText.Sep).Append(SpellText.Motion(row.Motion));
                    }
                }
                else if (row.Delivery != DeliveryKind.Forward)
                {
                    sb.Append(SpellText.Sep).Append(SpellText.Delivery(row.Delivery));
                }
                else if (row.Motion != MotionKind.Straight)
                {
                    sb.Append(SpellText.Sep).Append(SpellText.Motion(row.Motion));
                }
                if (row.Damage > 0f && beam)
                {
                    sb.Append(SpellText.Sep).Append(Format(row.Count > 1 ? "ui.damage_every_per_beam" : "ui.damage_every", row.Count > 1 ? "{0} dmg every {1}s per beam" : "{0} dmg every {1}s", row.Damage.ToString("0.#", CultureInfo.InvariantCulture), row.TickInterval.ToString("0.##", CultureInfo.InvariantCulture)));
                }
                else if (row.Damage > 0f)
                {
                    sb.Append(SpellText.Sep).Append(row.Damage.ToString("0.#", CultureInfo.InvariantCulture)).Append(' ');
                    sb.Append(row.Count > 1 ? SpellText.Get("ui.damage_each", "dmg each") : SpellText.Get("ui.damage", "dmg"));
                }
                if (row.Mark != MarkKind.None && row.MarkAmount > 0f)
                {
                    sb.Append(SpellText.Sep).Append("+")
                      .Append(row.MarkAmount.ToString("0.#", CultureInfo.InvariantCulture)).Append(' ')
                      .Append(SpellText.Mark(row.Mark));
                }
                if (row.Bursts && row.Delivery == DeliveryKind.Forward)
                {
                    sb.Append(SpellText.Sep).Append(SpellText.Get("ui.bursts", "bursts where it stops"));
                }
                if (row.Push > 0f)
                {
                    sb.Append(SpellText.Sep).Append(SpellText.Get("ui.pushes", "knocks back what it strikes"));
                }
                else if (row.Push < 0f)
                {
                    sb.Append(SpellText.Sep).Append(SpellText.Get("ui.pulls", "pulls what it strikes inwards"));
                }
                if (row.Pierces > 0)
                {
                    // For example, 2 pierces print as "passes through 2, losing 30% each time".
                    sb.Append(SpellText.Sep).Append(Format("ui.pierces", "passes through {0}, losing {1}% each time", row.Pierces, Percent(1f - PierceFalloff)));
                }
                if (row.Bounces > 0)
                {
                    sb.Append(SpellText.Sep).Append(Format("ui.bounces", "glances off walls and floors up to {0} times", row.Bounces));
                }
                // Repeated on-hit triggers from pierces are already covered by the pierce text, so
                // this line covers only ground ticking.
                if (row.Hits > 1 && row.Pierces == 0)
                {
                    sb.Append(SpellText.Sep).Append(Format("ui.ground_hits", "triggers its On Hit spells up to {0} times", row.Hits));
                }
                if (row.Spill > 0)
                {
                    sb.Append(SpellText.Sep).Append(row.Spill.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(SpellText.Get("ui.pools", "pools where it lands"));
                }
                if (row.Raises)
                {
                    sb.Append(SpellText.Sep).Append(SpellText.Get("ui.raises", "raises the dead in it"));
                }
                if (row.Consumes)
                {
                    sb.Append(SpellText.Sep).Append(SpellText.Get("ui.consumes", "buries the goods lying in it with them"));
                }
                sb.Append('\n');
            }
        }

        /// <summary>
        /// Maps a trigger to its localized label; any value other than OnMiss or OnKill reads as on
        /// hit.
        /// </summary>
        static string TriggerLabel(PayloadTrigger trigger)
        {
            switch (trigger)
            {
                case PayloadTrigger.OnMiss: return SpellText.Get("trigger.on_miss", "on miss");
                case PayloadTrigger.OnKill: return SpellText.Get("trigger.on_kill", "on kill");
                default: return SpellText.Get("trigger.on_hit", "on hit");
            }
        }

        /// <summary>
        /// Describes where a payload starts from, by its delivery kind; forward and any other kind
        /// read as onward.
        /// </summary>
        static string PayloadOrigin(DeliveryKind delivery)
        {
            switch (delivery)
            {
                case DeliveryKind.Anchored: return SpellText.Get("payload.at_point", "at that point");
                case DeliveryKind.Descend: return SpellText.Get("payload.onto_point", "onto that point");
                default: return SpellText.Get("payload.onward", "onward from that point");
            }
        }

        /// <summary>
        /// Caps only from above; for example, 1,200,000 becomes 1,000,000.
        /// </summary>
        static long Clamp(long value)
        {
            return value <= MaxReportedPotential ? value : MaxReportedPotential;
        }

        /// <summary>
        /// Falls back to the key's own value when there is no source, no definition or an empty
        /// display name.
        /// </summary>
        static string DisplayNameOf(SpellKey key, ISpellSource spells)
        {
            SpellDefinition definition;
            if (spells != null && spells.TryGet(key, out definition) && definition != null && !string.IsNullOrEmpty(definition.DisplayName))
            {
                return definition.DisplayName;
            }

            return key.Value;
        }

        /// <summary>
        /// Treats zero and negative multipliers as 1; for example, 0 → 1, -2 → 1 and 0.5 → 0.5.
        /// </summary>
        static float Positive(float value)
        {
            return value > 0f ? value : 1f;
        }

        /// <summary>
        /// A node of the phase tree, linked by list indices: Parent is -1 only for the root, and
        /// each child field is -1 when absent. Spells holds the phase's own spells and Working its
        /// emissions.
        /// </summary>
        sealed class Phase
        {
            public readonly List<SpellDefinition> Spells = new List<SpellDefinition>();
            public readonly List<WorkingEmission> Working = new List<WorkingEmission>();
            /// <summary>
            /// A parent's index is always lower than its children's, because Add appends new
            /// phases.
            /// </summary>
            public int Parent = -1;
            public PayloadTrigger Trigger;
            public int HitChild = -1;
            public int MissChild = -1;
            public int KillChild = -1;
            public bool Dropped;
            public float CostMultiplier;
            public float CastTime;
            public TargetingKind Targeting;
            public bool Stands;

            /// <summary>
            /// Any trigger other than OnHit or OnKill maps to the miss child.
            /// </summary>
            public int Child(PayloadTrigger trigger)
            {
                switch (trigger)
                {
                    case PayloadTrigger.OnHit: return HitChild;
                    case PayloadTrigger.OnKill: return KillChild;
                    default: return MissChild;
                }
            }

            public void SetChild(PayloadTrigger trigger, int index)
            {
                switch (trigger)
                {
                    case PayloadTrigger.OnHit: HitChild = index; break;
                    case PayloadTrigger.OnKill: KillChild = index; break;
                    default: MissChild = index; break;
                }
            }

            /// <summary>
            /// Adds a spell's positive cast time, marks the phase as standing for stand transforms,
            /// and raises Targeting to the highest enum value seen.
            /// </summary>
            public void Collect(SpellDefinition spell)
            {
                CastTime += spell.CastTime > 0f ? spell.CastTime : 0f;
                Stands |= spell.Category == SpellCategory.Transform && spell.Transform.Stand;
                if (spell.Targeting > Targeting)
                {
                    Targeting = spell.Targeting;
                }
            }

            /// <summary>
            /// Collects each surviving projectile spell once, even when Multiply left several
            /// emissions from one slot.
            /// </summary>
            public void CollectSurvivors()
            {
                HashSet<int> countedSlots = new HashSet<int>();
                for (int i = 0; i < Working.Count; i++)
                {
                    if (!countedSlots.Add(Working[i].Slot))
                    {
                        continue;
                    }

                    Collect(Spells[Working[i].Slot]);
                }
            }
        }

        /// <summary>
        /// Records why spells were left out of the plan; Any decides whether a note section or a
        /// "Nothing" plan is produced.
        /// </summary>
        struct Omitted
        {
            public int FromBeam;
            public int BeamsInPayloads;
            public bool PayloadsBehindBeam;
            public bool CutOffBehindEmpty;
            public bool HitThatCannotHappen;
            public bool MissThatCannotHappen;
            public bool UnpairedElse;
            public int NotAlone;
            public bool Any { get { return FromBeam > 0 || BeamsInPayloads > 0 || PayloadsBehindBeam || CutOffBehindEmpty || HitThatCannotHappen || MissThatCannotHappen || UnpairedElse || NotAlone > 0; } }
        }

        /// <summary>
        /// One summary line: the properties that must match for emissions to merge, plus how many
        /// merged.
        /// </summary>
        struct SummaryRow
        {
            public SpellKey Source;
            public FormationKind Formation;
            public MotionKind Motion;
            public DeliveryKind Delivery;
            public float Damage;
            public int Count;
            public MarkKind Mark;
            public float MarkAmount;
            public int Spill;
            public bool Bursts;
            public int Hits;
            public int Pierces;
            public int Bounces;
            public float Push;
            public bool Raises;
            public bool Consumes;
            public float TickInterval;

            /// <summary>
            /// Compares every displayed property, so two emissions share a line only when their
            /// text would read the same.
            /// </summary>
            public bool Matches(Emission e)
            {
                return Source == e.Source && TickInterval == e.Archetype.TickInterval && Formation == e.Formation && Motion == e.Archetype.Motion && Delivery == e.Delivery.Kind && Damage == e.Archetype.Damage && Mark == e.Archetype.Mark && MarkAmount == e.Archetype.MarkAmount && Spill == e.Archetype.Spill && Bursts == e.Archetype.Bursts && Hits == e.Hits && Pierces == e.Pierces && Bounces == e.Bounces && Push == e.Push && Raises == e.Raises && Consumes == e.Consumes;
            }
        }

        /// <summary>
        /// A parent's view of its live child branches; a slot of 0 means no branch, with zero cost
        /// and health.
        /// </summary>
        struct Branches
        {
            public int HitSlot;
            public float HitCost;
            public float HitBlood;
            public int MissSlot;
            public float MissCost;
            public float MissBlood;
            public int KillSlot;
            public float KillCost;
            public float KillBlood;
        }

        /// <summary>
        /// A mutable value copy of an emission while transforms run; changes must be written back
        /// to the list by index.
        /// </summary>
        struct WorkingEmission
        {
            /// <summary>
            /// Index of the projectile spell in the phase's Spells list; copies from Multiply keep
            /// it.
            /// </summary>
            public int Slot;
            public SpellKey Source;
            public ProjectileArchetype Archetype;
            public DeliverySpec Delivery;
            public FormationKind Formation;
            public float BaseCost;
            public float CostMultiplier;
            public bool Raises;
            public float RaiseDelay;
            public bool Consumes;
            public bool Blood;
            public bool Stood;
            /// <summary>
            /// Pulses is capped at 3 by Pulse; Pierces and Bounces are either 0 or the fixed counts
            /// set by their transforms.
            /// </summary>
            public int Pulses;
            public int Pierces;
            public int Bounces;
            public bool Pushes;
            public bool Pulls;
            public bool PushFirst;
        }
    }
}
