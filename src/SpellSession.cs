/*
 * Runs the local player's spellcasting: it decides what to cast, either from the held staff or
 * from a test program string, turns trigger input into instant casts, chanted rituals or held
 * beams, charges mana and health for them, and passes what fires to the runtime, renderer and
 * network. Tick does the per-update upkeep: recompiling, hit resolution, network, drawing and the
 * mana HUD. UpdateCast is the input path, running through TryBegin, Resolve and the beam methods.
 * _plan, _segments and _segment choose the cast, while _channelling and _beam mark a cast in
 * progress and freeze recompilation. Kills credited to a cast seed come back through a
 * seed-to-staff map to feed Reaping chambers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using Unity.Mathematics;
using UnholyRites.Combat;
using UnholyRites.Hud;
using UnholyRites.Net;
using UnholyRites.Rendering;
using UnholyRites.Spells;
using UnholyRites.Spells.Casting;
using UnholyRites.Spells.Runtime;
using UnholyRites.Staves;
using UnityEngine;
using ScriptableRenderContext = UnityEngine.Rendering.ScriptableRenderContext;

namespace UnholyRites
{
    /// <summary>
    /// Owns one runtime, renderer, hit resolver and payload table and shares them with the network
    /// made in the constructor; Dispose must run so the static KillCredited handler is removed and
    /// the shared static helpers are cleared.
    /// </summary>
    internal sealed class SpellSession : IDisposable
    {
        /// <summary>
        /// The only catalog the session consults: every id lookup below (config programs, the
        /// stake, vials, the spare spell) goes through it.
        /// </summary>
        private readonly SpellCatalog _catalog = SpellCatalog.CreateSample();
        private readonly SpellRuntime _runtime = new SpellRuntime();
        /// <summary>
        /// Sized to the runtime's own voxel ceiling so the renderer can hold whatever the runtime
        /// produces.
        /// </summary>
        private readonly SpellVoxelRenderer _renderer = new SpellVoxelRenderer(SpellRuntime.MaxVoxels);
        private readonly SpellNetwork _network;
        private readonly SpellHitResolver _hits = new SpellHitResolver();
        private readonly PayloadTable _payloads = new PayloadTable();

        internal SpellSession()
        {
            // Field initializers have already run by this point, so the catalog, runtime, resolver
            // and payload table all exist when the network receives them.
            _network = new SpellNetwork(_catalog, _runtime, _hits, _payloads);
            // KillCredited is static, so this handler stays subscribed beyond the session's life
            // unless Dispose removes it.
            SpellHitResolver.KillCredited += OnKillCredited;
        }

        // Who cast what, while Reaping lasts. The kill lands later, on some
        // server's side of the socket; the caster's seed is what both sides
        // already agree on.
        private readonly Dictionary<uint, InventoryItem> _castFrom =
            new Dictionary<uint, InventoryItem>();
        /// <summary>
        /// Seeds in the order they were recorded, so the oldest is evicted first once the map
        /// passes its cap.
        /// </summary>
        private readonly Queue<uint> _castFromOrder = new Queue<uint>();

        /// <summary>
        /// Only casts from a staff whose chamber is Reaping are remembered. Past 128 entries the
        /// oldest seeds are dropped: the 129th recorded seed evicts the first, so a kill credited
        /// very late may find nothing.
        /// </summary>
        private void NoteCastFrom(uint seed, InventoryItem staff)
        {
            if (staff == null
                || ManaChambers.Of(staff) != ChamberKind.Reaping) { return; }
            _castFrom[seed] = staff;
            _castFromOrder.Enqueue(seed);
            while (_castFromOrder.Count > 128)
            {
                _castFrom.Remove(_castFromOrder.Dequeue());
            }
        }

        /// <summary>
        /// A seed that was never recorded or has been evicted is ignored, so only remembered
        /// Reaping casts feed the chamber.
        /// </summary>
        private void OnKillCredited(uint castSeed, float maxHealth)
        {
            if (_castFrom.TryGetValue(castSeed, out InventoryItem staff))
            {
                ManaChambers.Reap(staff, maxHealth, Time.time);
            }
        }

        /// <summary>
        /// Looked up anew on each read for whatever staff is held, at the current game time.
        /// </summary>
        internal ManaPool Mana => StaffMana.For(HeldStaff.Item, Time.time);

        internal CastPlan Plan => _plan;
        /// <summary>
        /// The staff whose cooldown and chant movement factor apply; it starts as Bench and is
        /// replaced at each TryBegin that passes the target and empty-plan checks.
        /// </summary>
        private StaffDefinition _castStaff = StaffDefinitions.Bench;

        /// <summary>
        /// The plan that TryBegin, Resolve and the beam methods act on; EnsureCompiled replaces it
        /// only while no chant or beam is running.
        /// </summary>
        private CastPlan _plan = CastPlan.Empty;
        private int _presetIndex = -1;
        /// <summary>
        /// Null means the config program applies; set by SelectPreset or SetProgram.
        /// </summary>
        private string _presetProgram;
        /// <summary>
        /// The config value at the moment a preset or program was chosen; CompileFromConfig drops
        /// the preset once the config no longer matches this snapshot.
        /// </summary>
        private string _configAtPresetTime;

        internal bool IsChannelling => _channelling;
        internal float ChantMoveFactor => _castStaff.ChantMoveFactor;

        private BeamChannel _beam;
        /// <summary>
        /// Time of the next beam-aim network update, spaced by SpellNetwork.BeamAimInterval.
        /// </summary>
        private float _nextBeamAim;
        /// <summary>
        /// Mana drawn over the current beam, reported when it closes.
        /// </summary>
        private float _beamSpent;
        private float _beamStart;

        private bool _channelling;
        private float _channelStart;

        // A ritual's figure is fastened to where its caster stood; walking off
        // breaks it, so that nobody can take the help across the dungeon.
        private bool _chantStands;
        /// <summary>
        /// Caster position at the previous check, so each check adds only the step since then.
        /// </summary>
        private Vector3 _chantLast;
        /// <summary>
        /// Horizontal travel summed while the player was pressing to move; compared with
        /// StandTolerance.
        /// </summary>
        private Vector3 _chantWalked;

        // A broken chant is not an answer to the caster's own finger. It holds
        // until the button has visibly gone, on the hand that was found with
        // the staff, so either hand's restatement is taken.
        private bool _awaitRelease;
        /// <summary>
        /// 0 for the first trigger, 1 for the second; in two-hand mode it is the segment that was
        /// chanting.
        /// </summary>
        private int _awaitHand;

        // How far one may wander before a held chant counts as broken.
        private const float StandTolerance = 0.6f;

        // How long a message about the same fault waits before it is said
        // again. One about before is thought to have been seen, or dismissed.
        private const float AlertRepeat = 2.5f;

        /// <summary>
        /// Game time each alert term was last shown, used to hold back repeats.
        /// </summary>
        private readonly Dictionary<string, float> _alertShown
            = new Dictionary<string, float>();
        /// <summary>
        /// Identifies one cast to the network and to kill credit; made fresh in TryBegin.
        /// </summary>
        private uint _channelSeed;
        /// <summary>
        /// Id of the windup figures, so CancelChannel and Resolve can retire them together.
        /// </summary>
        private int _channelGroup;
        private CastTarget _channelTarget;
        private uint _castCounter;
        /// <summary>
        /// Pool captured at TryBegin; a beam keeps drawing from this same pool until it ends.
        /// </summary>
        private ManaPool _castPool;
        private InventoryItem _castItem;

        // Segments are what the staff's own order is: the two hands cast
        // different things on the two triggers, and without this either hand
        // pressing for the pair above it would answer for both of them.
        private bool _reportedPayloadOverflow;
        /// <summary>
        /// The program string the current segments were compiled from; null forces the next config
        /// compile to rebuild.
        /// </summary>
        private string _compiledFrom;
        private SpellSegments _segments;
        private int _segment;
        /// <summary>
        /// The staff item the segments came from, null when they came from a program string.
        /// </summary>
        private InventoryItem _segmentsOwner;

        /// <summary>
        /// TryBegin refuses any start before this time; cooldowns and the half-second retry delays
        /// move it forward.
        /// </summary>
        private float _nextCastTime;

        /// <summary>
        /// Order matters: the plan is refreshed first, then hits are resolved, then followers are
        /// moved, then the network and renderer see the updated runtime.
        /// </summary>
        internal void Tick(float now, float deltaTime)
        {
            EnsureCompiled();
            _hits.Resolve(_runtime, _payloads, now, deltaTime, _network.FriendlyFire);
            if (_runtime.HasFollowers)
            {
                // Followers are placed with the same downward trace from the camera that
                // ResolveTarget uses for a cast's Caster point.
                Camera camera = Camera.main;
                if (camera != null)
                {
                    Vector3 eye = camera.transform.position;
                    _runtime.MoveFollowers(
                        CastTrace.Below(eye, 3.5f, eye + Vector3.down * 1.6f));
                }
            }

            _network.Tick(now);
            _renderer.Build(_runtime, now);
            SpellAmbience.Sync(_runtime, now);

            // The overflow warning is logged once per session, however long the table stays
            // overflowed.
            if (_payloads.Overflowed && !_reportedPayloadOverflow)
            {
                _reportedPayloadOverflow = true;
                Plugin.Log.LogWarning(
                    "The payload table reached its 512-entry ceiling. "
                    + "Programs compiled from here on will cast without what they carry. "
                    + "This means payloads are being registered per cast rather than per compiled plan.");
            }

            EndowedPuppets.Tick(now);
            PoisonFountain.Tick(now, _network.ResolvesOwnDamage);

            // The HUD label shows the position in a cycling order only; two-hand staves and
            // single-plan staves pass null. Example: _segment 4 with Count 3 gives 4 % 3 + 1 = 2,
            // shown as "2/3".
            ManaPool pool = StaffMana.For(HeldStaff.Item, now);
            StaffManaHud.Tick(pool, now,
                _segments != null && _segments.Count > 1 && !_segments.Hands
                    ? string.Format("{0}/{1}", _segment % _segments.Count + 1, _segments.Count)
                    : null);
        }

        internal void Draw(ScriptableRenderContext context, Camera camera)
        {
            _renderer.Draw(context, camera);
        }

        // -------------------------------------------------------------
        // Choosing what to cast.
        //
        // The presets live in SpellPresets, and -1 means
        // "what the config says".
        // -------------------------------------------------------------

        internal int PresetIndex => _presetIndex;

        /// <summary>
        /// A chosen preset or set program wins, then the config value, then an empty program.
        /// </summary>
        internal string CurrentProgram => _presetProgram ?? Plugin.TestStaffProgram.Value ?? string.Empty;

        internal void CyclePreset() => SelectPreset(_presetIndex + 1);

        /// <summary>
        /// Refused while a staff is equipped. The index wraps both ways, the program is stored, and
        /// the config is snapshotted so a later config edit overrides the preset.
        /// </summary>
        internal void SelectPreset(int index)
        {
            if (!CanReplaceProgram()) { return; }
            int count = SpellPresets.All.Length;
            // Double modulo keeps negative indexes in range: with 5 presets, index -1 gives ((-1 %
            // 5) + 5) % 5 = 4, and CyclePreset from -1 selects 0.
            _presetIndex = ((index % count) + count) % count;
            _presetProgram = SpellPresets.All[_presetIndex].Program;
            _configAtPresetTime = Plugin.TestStaffProgram.Value ?? string.Empty;
            EnsureCompiled();
            Plugin.Log.LogInfo(SpellText.Get("cast.preset", "Preset") + " "
                + (_presetIndex + 1) + "/" + count + ": "
                + SpellPresets.Describe(_presetIndex));
        }

        /// <summary>
        /// Stores an explicit program with no preset index; a null program becomes an empty string,
        /// which compiles to nothing instead of falling back to the config.
        /// </summary>
        internal void SetProgram(string program)
        {
            if (!CanReplaceProgram()) { return; }
            _presetIndex = -1;
            _presetProgram = program ?? string.Empty;
            _configAtPresetTime = Plugin.TestStaffProgram.Value ?? string.Empty;
            EnsureCompiled();
        }

        /// <summary>
        /// Test programs can only be swapped while no staff is equipped; with one equipped the
        /// request is logged and refused.
        /// </summary>
        private bool CanReplaceProgram()
        {
            if (!HeldStaff.Equipped) { return true; }
            Plugin.Log.LogInfo(SpellText.Get("cast.staff_in_hand",
                "A staff is equipped; it decides what is cast."
                + " Put it away to use the test programs."));
            return false;
        }

        /// <summary>
        /// While a chant or beam runs the plan is left alone, so the cast in progress keeps the
        /// plan object it started with.
        /// </summary>
        private void EnsureCompiled()
        {
            HeldStaff.Refresh();
            if (_channelling || _beam != null) { return; }

            SpellSegments fromStaff = StaffProgram.For(HeldStaff.Item);
            if (fromStaff != null)
            {
                // StaffProgram.For may hand back the same segments object each update; only a
                // different object is adopted.
                if (!ReferenceEquals(_segments, fromStaff))
                {
                    // A new object for the same staff item with the same Key keeps the current
                    // position in the order, so a cycling staff does not restart at its first
                    // segment on a rebuild.
                    bool samePrograms = ReferenceEquals(_segmentsOwner, HeldStaff.Item)
                        && _segments != null
                        && string.Equals(_segments.Key, fromStaff.Key, StringComparison.Ordinal);
                    _segments = fromStaff;
                    _segmentsOwner = HeldStaff.Item;
                    // Clearing this forces a rebuild from the config program if the staff is put
                    // away later.
                    _compiledFrom = null;
                    if (!samePrograms)
                    {
                        _segment = 0;
                        Plugin.Log.LogInfo(SpellText.Get("cast.compiled", "Staff ready")
                            + "\n" + _segments.Summary);
                    }
                }
                // The modulo keeps a segment index left over from a longer order inside the
                // current count.
                _plan = _segments.Plans[_segment % _segments.Count];
                return;
            }

            CompileFromConfig();
        }

        private void CompileFromConfig()
        {
            string configured = Plugin.TestStaffProgram.Value ?? string.Empty;
            // Editing the config after choosing a preset hands control back to the config.
            if (_presetProgram != null
                && !string.Equals(configured, _configAtPresetTime, StringComparison.Ordinal))
            {
                _presetProgram = null;
                _presetIndex = -1;
            }

            string program = _presetProgram ?? configured;
            // Same string as last compiled and segments present: only the plan is refreshed and
            // nothing is logged again.
            if (string.Equals(program, _compiledFrom, StringComparison.Ordinal) && _segments != null)
            {
                _plan = _segments.Plans[_segment % _segments.Count];
                return;
            }

            _compiledFrom = program;
            var spells = new List<SpellDefinition>();
            var missing = new List<string>();
            // Ids are separated by '>' or ','. For example "bolt > fire, ice" splits to "bolt ", "
            // fire", " ice", which trim to three ids; parts of only spaces trim to empty and are
            // skipped.
            string[] parts = program.Split(new[] { '>', ',' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string id = part.Trim();
                if (id.Length == 0) { continue; }
                SpellDefinition spell = _catalog.Get(id);
                // An unknown id is collected for the warning and left out; the known ones still
                // compile.
                if (spell == null)
                {
                    missing.Add(id);
                }
                else
                {
                    spells.Add(spell);
                }
            }
            // Compiling always restarts the order at segment 0 and marks the segments as not owned
            // by any staff.
            _segments = SpellSegments.Compile(spells, _catalog);
            _segmentsOwner = null;
            _segment = 0;
            _plan = _segments.Plans[0];

            if (missing.Count > 0)
            {
                Plugin.Log.LogWarning("Test staff skipped unknown spells: "
                    + string.Join(", ", missing) + ".");
            }
            Plugin.Log.LogInfo(SpellText.Get("cast.compiled", "Test staff ready")
                + " [" + program + "]\n" + _segments.Summary);
        }

        /// <summary>
        /// trigger is the first button and second the other; on a staff without two hands only
        /// trigger matters.
        /// </summary>
        internal void UpdateCast(bool trigger, bool second, float now)
        {
            // The caster's own finger stays where it was until it was seen to
            // go and come back. The same block of code serves both hands, so
            // either restatement counts, and until it comes there is nothing
            // to let the other hand be confused about either.
            if (_awaitRelease)
            {
                // The hand found with the staff stays ignored until it is seen released, after
                // which a fresh press counts again.
                bool own = _awaitHand == 0 ? trigger : second;
                if (!own) { _awaitRelease = false; }
                else if (_awaitHand == 0) { trigger = false; }
                else { second = false; }
            }

            bool holding = trigger;
            // In two-hand mode plan 0 belongs to the first trigger and plan 1 to the second.
            if (_segments != null && _segments.Hands)
            {
                if (!_channelling && _beam == null)
                {
                    // One hand at a time, and it must be one that will be
                    // acknowledged: if the left trigger had refused because
                    // its stream was still cooling, the right one is not
                    // prevented from casting from it.
                    bool firstCasts = _segments.Plans[0].EmissionCount > 0;
                    bool secondCasts = _segments.Plans[1].EmissionCount > 0;
                    // The first trigger takes the cast if its plan casts or the second is not a
                    // usable alternative; otherwise the second does if held and its plan casts;
                    // otherwise neither. Example: both held, plan 0 empty, plan 1 non-empty, so
                    // hand 1.
                    int hand = trigger && (firstCasts || !(second && secondCasts))
                        ? 0
                        : second && secondCasts ? 1 : -1;
                    if (hand < 0)
                    {
                        // With nothing in progress this call finds no beam, no chant and no press,
                        // and simply returns.
                        UpdateCastFor(false, now);
                        return;
                    }
                    _segment = hand;
                    _plan = _segments.Plans[hand];
                }
                // While a chant or beam runs, only the hand that started it decides whether it is
                // still held.
                holding = _segment == 0 ? trigger : second;
            }
            UpdateCastFor(holding, now);
        }

        /// <summary>
        /// Three states: a beam runs until release or empty mana, idle starts a cast on a press,
        /// and a chant runs until it breaks, is released, or its cast time passes.
        /// </summary>
        private void UpdateCastFor(bool holding, float now)
        {
            if (_beam != null)
            {
                if (!holding)
                {
                    EndBeam("released");
                    return;
                }
                DriveBeam(now);
                return;
            }

            if (!_channelling)
            {
                if (holding)
                {
                    TryBegin(now);
                }
                return;
            }

            // Movement is checked before anything else, so a broken chant is never charged or
            // resolved on this update.
            if (_chantStands && MovedOffAnchor())
            {
                CancelChannel();
                _awaitRelease = true;
                // Outside two-hand mode the awaited hand is always the first trigger.
                _awaitHand = _segments != null && _segments.Hands ? _segment : 0;
                Plugin.Log.LogInfo(SpellText.Get("cast.ritual_moved",
                    "The ritual broke: you moved while chanting."));
                Alert("UnholyRites/RitualBroken", Localization.SpellTerms.RitualBroken, now);
                return;
            }

            StaffMana.MarkActive(_castItem, now);
            if (!holding)
            {
                // Releasing the button ends the chant; the alert is shown only when a staff is
                // equipped, so test programs just log.
                CancelChannel();
                if (HeldStaff.Equipped)
                {
                    Alert("UnholyRites/ChantReleased", Localization.SpellTerms.ChantReleased,
                        now);
                }
                return;
            }

            // The figure carries the decision it was drawn for. Inside our
            // own figure the aim simply carries on, so a sigil's owner does
            // not lift it off the spot that has already been charged for.
            TrackChannel();

            // Example: CastTime 2 with the chant begun at 10 resolves on the first update where
            // now is 12 or later.
            if (now - _channelStart >= _plan.CastTime)
            {
                Resolve(now);
            }
        }

        /// <summary>
        /// Direction, origin and caster position follow the camera during the chant, but the struck
        /// point stays where it was at the start.
        /// </summary>
        private void TrackChannel()
        {
            if (!ResolveTarget(out CastTarget target)) { return; }
            // Exactly where the figure is standing, and nothing else, until
            // the cast has begun.
            target.Point = _channelTarget.Point;
            target.HasPoint = _channelTarget.HasPoint;
            _channelTarget = target;
        }

        /// <summary>
        /// Checks run in order: cooldown, target, an empty plan, mana after the chambers cover what
        /// they can, blood price; only then is a seed made and the cast begun.
        /// </summary>
        private void TryBegin(float now)
        {
            if (now < _nextCastTime)
            {
                return;
            }
            if (!ResolveTarget(out _channelTarget))
            {
                return;
            }
            if (_plan == null || _plan.EmissionCount == 0)
            {
                // An empty plan is retried no sooner than half a second later, which keeps a held
                // button from repeating the report every update.
                _nextCastTime = now + 0.5f;
                ReportNothingToCast(now);
                return;
            }

            // A staff that no longer holds enough mana is not run dry by a
            // cast it refuses: the cast simply does not start, and the charge
            // is left where it was.
            _castPool = StaffMana.For(HeldStaff.Item, now);
            _castStaff = StaffDefinitions.Of(HeldStaff.Item);
            _castItem = HeldStaff.Item;
            // The chambers top up the pool before affordability is judged, so their help counts
            // toward this cast.
            ManaChambers.CoverShortfall(_castItem, _castPool, _plan.ManaCost,
                LocalUnit());
            float owed = OathOwes();
            // When health is owed, the mana check is skipped because the shortfall is paid in
            // health instead.
            if (owed <= 0f && !_castPool.CanAfford(_plan.ManaCost))
            {
                _nextCastTime = now + 0.5f;
                Plugin.Log.LogInfo(SpellText.Get("cast.not_enough", "Not enough mana: need")
                    + " " + string.Format("{0:0.#}, {1} {2:0.#}",
                        _plan.ManaCost, SpellText.Get("cast.have", "have"),
                        _castPool.Current));
                Alert("UnholyRites/ManaShort", Localization.SpellTerms.ManaShort, now);
                return;
            }

            if (!CheckBloodPrice(now, owed))
            {
                return;
            }

            StaffMana.MarkActive(_castItem, now);
            if (_plan.Targeting == TargetingKind.Point)
            {
                // A point-targeted cast may have its target changed by an existing stake.
                SigilStake.TryTakeOver(ref _channelTarget, now);
            }

            // Tick count multiplied with wraparound, then XORed with a counter that rises per
            // cast, so two casts in the same tick still get different seeds.
            _channelSeed = unchecked((uint)(Environment.TickCount * -1640531535))
                ^ ++_castCounter;
            // Recorded before the cast is known to fire; a seed that never hits anything just ages
            // out of the map.
            NoteCastFrom(_channelSeed, _castItem);

            // Instant casts and beams skip the chant state entirely.
            if (!_plan.IsRitual)
            {
                // The chant still takes its time where one is needed; only a
                // cast with nothing to wait for fires as the button goes down.
                _channelStart = now;
                if (_plan.IsBeam)
                {
                    BeginBeam(now);
                    return;
                }
                Resolve(now);
                return;
            }

            // From here on UpdateCastFor treats this as a chant, and EnsureCompiled stops
            // replacing the plan.
            _channelling = true;
            _channelStart = now;
            _channelGroup = SpellGroups.Next();

            Unit caster = LocalUnit();
            // Movement only breaks a chant when there is a caster and the plan carries the Stands
            // flag.
            _chantStands = caster != null && PlanStands(_plan);
            _chantLast = caster != null ? caster.transform.position : Vector3.zero;
            _chantWalked = Vector3.zero;

            // The windup figures are drawn under _channelGroup so that cancelling or resolving can
            // retire them in one call.
            SpellCaster.BeginWindup(_plan, _runtime, in _channelTarget, _channelSeed, now,
                _channelGroup, followsCaster: true, Plugin.VoxelDensity.Value);
            // The chant sound sits at the target point when there is one, otherwise at the
            // caster's feet.
            SpellAudio.Chant(_plan.Element, _channelTarget.HasPoint
                ? _channelTarget.Point : _channelTarget.Caster, SpellScale.Power(_plan.TotalCost));
            _network.Announce(SpellMessageKind.WindupBegin, in _channelTarget, _channelSeed,
                _plan.Program);

            Plugin.Log.LogInfo(SpellText.Get("cast.channel_start", "Chanting") + " "
                + _plan.CastTime.ToString("0.#") + SpellText.Get("ui.seconds", "s"));
        }

        /// <summary>
        /// Resets the beam's spend and start time, builds the channel, and schedules the first aim
        /// update one interval ahead.
        /// </summary>
        private void BeginBeam(float now)
        {
            _beamSpent = 0f;
            _beamStart = now;
            _nextBeamAim = now + SpellNetwork.BeamAimInterval;
            _beam = new BeamChannel(_plan, _runtime, _hits, in _channelTarget,
                _channelSeed, _network.OwnAuthority, now, Plugin.VoxelDensity.Value);
            // The log records whether the start was sent, was skipped because the session is
            // offline, or failed to go out.
            bool announced = _network.Announce(SpellMessageKind.BeamBegin, in _channelTarget,
                _channelSeed, _plan.Program);

            Plugin.Log.LogInfo(SpellText.Get("cast.beam_open", "Beam open") + ": "
                + _plan.Emissions.Count + " x "
                + _plan.BeamArchetype.Damage.ToString("0.#")
                + " / " + _plan.BeamArchetype.TickInterval.ToString("0.##")
                + SpellText.Get("ui.seconds", "s") + ", "
                + _plan.TotalCost.ToString("0.#")
                + " " + SpellText.Get("ui.mana", "mana") + "/"
                + SpellText.Get("ui.per_second", "s")
                + " [" + (announced ? "announced"
                    : _network.Role == SpellSessionRole.Offline
                        ? "offline" : "NOT ANNOUNCED") + "]");

            // The channel may draw fewer figures than the plan asks for when the runtime is full;
            // this is warned about but the beam still runs.
            if (_beam.Figures < _plan.EmissionCount)
            {
                Plugin.Log.LogWarning("The runtime was full, so only "
                    + _beam.Figures + " of " + _plan.EmissionCount + " beam figures could be drawn.");
            }
        }

        /// <summary>
        /// Without a camera the update is skipped entirely, with no charge and no aim change.
        /// </summary>
        private void DriveBeam(float now)
        {
            if (!ResolveTarget(out CastTarget target))
            {
                return; // keep the last known direction for a moment
            }
            _channelTarget = target;

            // Held rather than charged once.
            float charge = _plan.ManaCost * Time.deltaTime;
            _castPool.CatchUp(now);
            ManaChambers.CoverShortfall(_castItem, _castPool, charge, LocalUnit());
            StaffMana.MarkActive(_castItem, now);
            // The first update the pool cannot pay ends the beam, which also starts the cooldown.
            if (!_castPool.TryConsume(charge))
            {
                EndBeam("out of mana");
                return;
            }
            _beamSpent += charge;

            _beam.Aim(in target);
            _beam.Drive(now);

            // Aim updates go to the network at most once per BeamAimInterval, not every update.
            if (now >= _nextBeamAim)
            {
                _nextBeamAim = now + SpellNetwork.BeamAimInterval;
                _network.AnnounceBeamAim(in target, _channelSeed);
            }
        }

        // A staff with more than one order under its cap casts the next one on
        // each release instead of going back to the first.
        private void AdvanceSegment()
        {
            // Only a cycling staff advances; the index wraps, so with 3 segments, 2 goes to 0.
            if (_segments == null || _segments.Count <= 1 || _segments.Hands) { return; }
            _segment = (_segment + 1) % _segments.Count;
            _plan = _segments.Plans[_segment];
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                SpellText.Get("cast.next_segment", "Next: segment {0} of {1}"),
                _segment + 1, _segments.Count));
        }

        // A press that ended with nothing fired does not use the order up.
        internal void ResetSegments()
        {
            // Nothing changes while a cast is in progress, in two-hand mode, or when the order is
            // already at its first segment.
            if (_segments == null || _segments.Count <= 1 || _segments.Hands
                || _segment == 0 || _channelling || _beam != null)
            {
                return;
            }
            _segment = 0;
            _plan = _segments.Plans[0];
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                SpellText.Get("cast.next_segment", "Next: segment {0} of {1}"),
                1, _segments.Count));
        }

        /// <summary>
        /// Takes the time from Time.time rather than a passed value. The cooldown starts at close,
        /// the network is told, and a cycling staff moves to its next segment.
        /// </summary>
        private void EndBeam(string why)
        {
            _beam.Close();
            _beam = null;
            _nextCastTime = Time.time + _castStaff.Cooldown;
            _network.AnnounceBeamEnd();
            Plugin.Log.LogInfo(SpellText.Get("cast.beam_close", "Beam closed")
                + " (" + why + "): " + (Time.time - _beamStart).ToString("0.#")
                + SpellText.Get("ui.seconds", "s") + ", " + _beamSpent.ToString("0.#") + " "
                + SpellText.Get("ui.mana", "mana") + ", " + SpellText.Get("cast.left", "left") + " "
                + _castPool.Current.ToString("0") + "/" + _castPool.Capacity.ToString("0"));
            _beamSpent = 0f;
            AdvanceSegment();
        }

        private static bool PlanStands(CastPlan plan)
        {
            return (plan.Flags & CastFlags.Stands) != 0;
        }

        // Horizontal travel only: rooms shift the height under the caster's
        // feet on their own, and a ritual must not die to that.
        private bool MovedOffAnchor()
        {
            Unit caster = LocalUnit();
            if (caster == null) { return false; }
            Vector3 here = caster.transform.position;
            Vector3 step = here - _chantLast;
            step.y = 0f;
            _chantLast = here;

            // Only travel the player asked for counts as wandering.
            if (AskingToMove())
            {
                _chantWalked += step;
            }
            // Compared squared: 0.6 squared is 0.36, so wandering more than 0.6 units in total
            // breaks the chant.
            return _chantWalked.sqrMagnitude > StandTolerance * StandTolerance;
        }

        /// <summary>
        /// False when no game or input actions exist, or movement is locked; a stick must pass 0.1
        /// in length (0.01 squared) to count.
        /// </summary>
        private static bool AskingToMove()
        {
            GameManager game = StaticInstance<GameManager>.Instance;
            if (game == null || game.InputActions == null
                || game.HasLock(GameManager.PlayerLocks.Movement))
            {
                return false;
            }
            Vector2 move = game.InputActions.OnFoot.Movement.ReadValue<Vector2>();
            return move.sqrMagnitude > 0.01f;
        }

        /// <summary>
        /// A staff with enchantments that compiled to nothing is told apart from one with none;
        /// with no staff at all only the log line appears.
        /// </summary>
        private void ReportNothingToCast(float now)
        {
            InventoryItem item = HeldStaff.Item;
            if (item != null && item.enchantments != null && item.enchantments.Count > 0)
            {
                Plugin.Log.LogInfo(SpellText.Get("cast.all_left_out",
                    "None of the staff's spells can be cast."));
                Alert("UnholyRites/AllLeftOut", Localization.SpellTerms.AllLeftOut, now);
                return;
            }
            Plugin.Log.LogInfo(SpellText.Get("cast.empty", "The staff has no spells."));
            if (item != null)
            {
                Alert("UnholyRites/StaffEmpty", Localization.SpellTerms.StaffEmpty, now);
            }
        }

        // The game's own words where it has them in the language that is being
        // played; the build's plain English otherwise, which every term
        // carries alongside the rest rather than as a substitute.
        private void Alert(String term, Localization.SpellTerms.Entry fallback, float now)
        {
            // Each term is shown at most once per AlertRepeat seconds, and the alert stays on
            // screen for that same span.
            if (_alertShown.TryGetValue(term, out float previous)
                && now - previous < AlertRepeat) { return; }
            _alertShown[term] = now;
            UIManager ui = StaticInstance<UIManager>.Instance;
            if (ui != null)
            {
                // A null translation falls back to the entry's built-in English text.
                ui.ShowSmallAlert(
                    I2.Loc.LocalizationManager.GetTermTranslation(term) ?? fallback.English,
                    AlertRepeat);
            }
        }

        /// <summary>
        /// Ends the chant, removes its figures, lets the next press start at once, and tells the
        /// network the chant was cancelled.
        /// </summary>
        private void CancelChannel()
        {
            _channelling = false;
            _runtime.RetireGroup(_channelGroup);
            _channelGroup = 0;
            // The caster's hand is out, and the cast will be counted again
            // when it is put back. They answer with the press they made, not
            // for the prompt that interrupted them.
            _nextCastTime = 0f;
            _network.AnnounceCancel();
            Plugin.Log.LogInfo(SpellText.Get("cast.channel_cancel", "Chant interrupted."));
        }

        /// <summary>
        /// Order: the chambers cover a one-off cost, the blood price is checked, the chant is wound
        /// down, a ritual culminates, a beam opens, and otherwise the cast is charged and fired.
        /// </summary>
        private void Resolve(float now)
        {
            // The staff pays first: whatever it already holds of a beam's
            // first second, or of a one-off cast's whole cost, is drawn from
            // its own charge before the caster spends a drop or a point.
            if (!_plan.IsBeam)
            {
                ManaChambers.CoverShortfall(_castItem, _castPool, _plan.ManaCost,
                    LocalUnit());
            }

            float owed = OathOwes();
            // A blood price that can no longer be paid cancels a chant still running, then
            // CheckBloodPrice logs, alerts and sets the half-second retry.
            if (!BloodPrice.CanPay(_plan, owed, LocalUnit(), out string bloodReason))
            {
                if (_channelling)
                {
                    CancelChannel();
                }
                CheckBloodPrice(now, owed);
                return;
            }

            bool ritual = _channelling;
            _channelling = false;
            _runtime.RetireGroup(_channelGroup);
            _channelGroup = 0;

            // The figure's guides and chant goes out before any cost is
            // charged: the mark left behind shows where it was to strike, and
            // vanishes, hitting nothing, when the cast is refused.
            if (ritual)
            {
                SpellCaster.Culminate(_plan, _runtime, in _channelTarget, _channelSeed, now,
                    followsCaster: true, Plugin.VoxelDensity.Value);
            }

            // A ritual beam opens only after its chant culminates; the beam charges per update
            // from then on.
            if (_plan.IsBeam)
            {
                BeginBeam(now);
                return;
            }

            StaffMana.MarkActive(_castItem, now);
            ManaPool draw = _castPool;
            float fromStaff = 0f;
            // When health is owed, the staff's whole remaining charge is taken up front and the
            // cast gets no pool, so SpellCaster draws no mana. Example: cost 30 with 12 in the
            // pool takes 12 here and 18 in health.
            if (owed > 0f)
            {
                fromStaff = _castPool.Current;
                _castPool.TryConsume(fromStaff);
                draw = null;
            }
            CastResult result = SpellCaster.Cast(_plan, _runtime, draw, _payloads, in _channelTarget,
                _channelSeed, now, Plugin.VoxelDensity.Value, _network.OwnAuthority);
            // If the cast does not fire, the charge taken up front goes back into the pool.
            if (result != CastResult.Fired && fromStaff > 0f)
            {
                _castPool.Add(fromStaff);
            }

            // Health, sound, flash, staff twirl and the network announcement happen only for a
            // cast that fired.
            if (result == CastResult.Fired)
            {
                BloodPrice.Pay(_plan, owed, LocalUnit());
                SpellAudio.Cast(_plan.Element, _channelTarget.Origin, SpellScale.Power(_plan.TotalCost));
                SpellSelfFlash.AfterCast(_plan, LocalUnit());
                // The held staff twirls once, in step with the cast just made.
                StaffPoseDriver.PlayCastOnHeld();
                _network.Announce(SpellMessageKind.Cast, in _channelTarget, _channelSeed,
                    _plan.Program);
            }

            switch (result)
            {
                case CastResult.Fired:
                    // The cooldown starts only after a successful cast; refusals keep whatever
                    // retry time was set before.
                    _nextCastTime = now + _castStaff.Cooldown;
                    Plugin.Log.LogInfo(SpellText.Get("cast.fired", "Cast") + ": "
                        + _plan.EmissionCount + " " + SpellText.Get("ui.emissions", "effects")
                        + ", " + _plan.ManaCost.ToString("0.#") + " "
                        + SpellText.Get("ui.mana", "mana") + ", "
                        + SpellText.Get("cast.left", "left") + " "
                        + _castPool.Current.ToString("0") + "/" + _castPool.Capacity.ToString("0")
                        + (_plan.BloodCost > 0f || owed > 0f
                            ? ", " + SpellText.Get("ui.health", "health") + " -"
                                + BloodPrice.HealthFor(_plan, owed).ToString("0.#")
                            : string.Empty));
                    AdvanceSegment();
                    break;
                case CastResult.NotEnoughMana:
                    Plugin.Log.LogInfo(SpellText.Get("cast.not_enough", "Not enough mana: need")
                        + " " + string.Format("{0:0.#}, {1} {2:0.#}", _plan.ManaCost,
                            SpellText.Get("cast.have", "have"), _castPool.Current));
                    Alert("UnholyRites/ManaShort", Localization.SpellTerms.ManaShort, now);
                    break;
                case CastResult.NothingToCast:
                    ReportNothingToCast(now);
                    break;
            }
        }

        /// <summary>
        /// The origin sits 1.2 units ahead of the camera. A point is found only for point-targeted
        /// plans: a forward trace of up to 80 units, then a downward trace of up to 40 from where
        /// it ended.
        /// </summary>
        private bool ResolveTarget(out CastTarget target)
        {
            target = default;
            Camera camera = Camera.main;
            if (camera == null)
            {
                return false;
            }
            Transform t = camera.transform;
            float3 dir = t.forward;
            target.Direction = dir;
            target.Origin = (float3)t.position + dir * 1.2f;
            target.Caster = CastTrace.Below(t.position, 3.5f, t.position + Vector3.down * 1.6f);

            // A null plan or a non-point plan still gets direction, origin and caster position,
            // with no point.
            if (_plan == null || _plan.Targeting != TargetingKind.Point)
            {
                return true;
            }

            CastTrace.Forward(t.position, t.forward, 80f, LocalUnit(), out Vector3 end);
            target.Point = CastTrace.Below(end, 40f, end);
            target.HasPoint = true;
            return true;
        }

        // -------------------------------------------------------------
        // The set-aside stake's flavour. It is its own one-spell cast,
        // through the same runtime and the same network as any other.
        // -------------------------------------------------------------

        internal void PlantStake(Vector3 point)
        {
            // Without a stake spell in the catalog nothing happens; otherwise it is compiled and
            // cast alone with no mana pool, aimed from the camera to the given point.
            SpellDefinition stake = _catalog.Get("stake");
            if (stake == null) { return; }
            float now = Time.time;
            Camera cam = Camera.main;
            float3 eye = cam != null ? (float3)cam.transform.position : (float3)point;
            var target = new CastTarget
            {
                Origin = eye,
                Direction = math.normalizesafe((float3)point - eye, new float3(0f, 0f, 1f)),
                Point = point,
                HasPoint = true
            };
            CastPlan plan = SpellCompiler.Compile(new[] { stake }, _catalog);
            uint seed = unchecked((uint)(Environment.TickCount * -1640531535))
                ^ ++_castCounter;
            SpellCaster.Cast(plan, _runtime, null, _payloads, in target,
                seed, now, Plugin.VoxelDensity.Value, _network.OwnAuthority);
            _network.Announce(SpellMessageKind.Cast, in target, seed, plan.Program);
            SigilStake.Plant(point, now);
        }

        // One sealed vial. Its spells are cast together, along the way its
        // thrower looks, from eye height.
        internal bool ThrowVial(SealedVials.Kind vial)
        {
            Camera cam = Camera.main;
            if (vial == null || cam == null) { return false; }
            var spells = new SpellDefinition[vial.Program.Length];
            for (int i = 0; i < spells.Length; i++)
            {
                spells[i] = _catalog.Get(vial.Program[i]);
                if (spells[i] == null)
                {
                    Plugin.Log.LogError("Sealed vial '" + vial.ItemKey
                        + "' names no spell '" + vial.Program[i] + "'.");
                    return false;
                }
            }

            float now = Time.time;
            Transform t = cam.transform;
            // Falls back to +Z if the camera's forward vector cannot be normalized.
            float3 dir = math.normalizesafe(t.forward, new float3(0f, 0f, 1f));
            var target = new CastTarget
            {
                Origin = (float3)t.position + dir * 1.2f,
                Direction = dir
            };
            CastPlan plan = SpellCompiler.Compile(spells, _catalog);
            uint seed = unchecked((uint)(Environment.TickCount * -1640531535))
                ^ ++_castCounter;
            CastResult result = SpellCaster.Cast(plan, _runtime, null, _payloads, in target,
                seed, now, Plugin.VoxelDensity.Value, _network.OwnAuthority);
            if (result != CastResult.Fired)
            {
                Plugin.Log.LogWarning("Sealed vial '" + vial.ItemKey + "' cast nothing ("
                    + result + "); it was not spent.");
                return false;
            }

            SpellAudio.Cast(plan.Element, target.Origin, SpellScale.Power(plan.TotalCost));
            _network.Announce(SpellMessageKind.Cast, in target, seed, plan.Program);
            Plugin.Log.LogInfo("Sealed vial thrown: "
                + string.Join(" > ", vial.Program) + ".");
            return true;
        }

        /// <summary>
        /// Needs a caster, an equipped staff and a plan; outside two-hand mode the current plan
        /// must cast something and not be a beam. A running chant is cancelled first.
        /// </summary>
        internal bool CastLastRites()
        {
            Unit caster = LocalUnit();
            bool hands = _segments != null && _segments.Hands;
            if (caster == null || !HeldStaff.Equipped || _plan == null
                || (!hands && (_plan.EmissionCount == 0 || _plan.IsBeam)))
            {
                return false;
            }
            if (_channelling) { CancelChannel(); }

            // On a staff in two orders, whichever comes first that is not a
            // beam.
            CastPlan from = _plan;
            // In two-hand mode the first plan in order that casts something and is not a beam is
            // used; if none qualifies, nothing is cast.
            if (_segments != null && _segments.Hands)
            {
                from = null;
                for (int i = 0; i < _segments.Count && from == null; i++)
                {
                    CastPlan plan = _segments.Plans[i];
                    if (plan != null && plan.EmissionCount > 0 && !plan.IsBeam)
                    {
                        from = plan;
                    }
                }
                if (from == null) { return false; }
            }

            CastPlan spared = Spared(from);
            if (spared == null || !ResolveTarget(out CastTarget target))
            {
                return false;
            }
            // The struck point is the caster's own position, not where the camera looks.
            target.Point = caster.transform.position;
            target.HasPoint = true;
            float now = Time.time;
            uint seed = unchecked((uint)(Environment.TickCount * -1640531535))
                ^ ++_castCounter;
            if (SpellCaster.Cast(spared, _runtime, null, _payloads, in target, seed,
                now, Plugin.VoxelDensity.Value, _network.OwnAuthority) != CastResult.Fired)
            {
                return false;
            }
            // Recorded only once the cast has fired, so a Reaping staff is credited for these
            // kills too.
            NoteCastFrom(seed, HeldStaff.Item);
            SpellAudio.Cast(spared.Element, target.Origin,
                SpellScale.Power(spared.TotalCost));
            _network.Announce(SpellMessageKind.Cast, in target, seed, spared.Program);
            return true;
        }

        /// <summary>
        /// Rebuilds the plan's spells from their ids and appends the "spare" spell; any id the
        /// catalog no longer knows, or a compile with no emissions, gives null.
        /// </summary>
        private CastPlan Spared(CastPlan plan)
        {
            var all = new List<SpellDefinition>(plan.Program.Length + 1);
            for (int i = 0; i < plan.Program.Length; i++)
            {
                if (!_catalog.TryGet(plan.Program[i], out SpellDefinition old) || old == null)
                {
                    return null;
                }
                all.Add(old);
            }
            all.Add(_catalog.Get("spare"));
            CastPlan spared = SpellCompiler.Compile(all, _catalog);
            return spared.EmissionCount > 0 ? spared : null;
        }

        // Health owed for the part of a standing blood rite's cost that the
        // staff's pool does not hold.
        private float OathOwes()
        {
            if (_plan == null || _castPool == null)
            {
                return 0f;
            }
            Unit caster = LocalUnit();
            if (_plan.IsBeam || (_plan.Flags & CastFlags.BloodRite) == 0
                || (_plan.Flags & CastFlags.Stands) == 0
                || caster == null)
            {
                return 0f;
            }
            float owed = _plan.ManaCost - _castPool.Current;
            return owed > 0f ? owed : 0f;
        }

        /// <summary>
        /// On refusal it sets a half-second retry delay, logs the health figure, and picks the
        /// alert from the reason: the floor's price already spent, or too little health.
        /// </summary>
        private bool CheckBloodPrice(float now, float owed)
        {
            if (BloodPrice.CanPay(_plan, owed, LocalUnit(), out string reason))
            {
                return true;
            }
            _nextCastTime = now + 0.5f;
            Plugin.Log.LogInfo(SpellText.Get(reason, reason == "cast.blood_spent"
                ? "This floor's blood price is spent"
                : "Not enough health to pay the blood price")
                + ": " + BloodPrice.HealthFor(_plan, owed).ToString("0.#"));
            if (reason == "cast.blood_spent")
            {
                Alert("UnholyRites/BloodSpent", Localization.SpellTerms.BloodSpent, now);
            }
            else
            {
                Alert("UnholyRites/BloodShort", Localization.SpellTerms.BloodShort, now);
            }
            return false;
        }

        /// <summary>
        /// Exposes the player unit that casting uses, for code outside the session.
        /// </summary>
        internal static Unit LocalPlayer => LocalUnit();

        private static Unit LocalUnit()
        {
            GameManager game = StaticInstance<GameManager>.Instance;
            return game != null ? game.PlayerUnit : null;
        }

        /// <summary>
        /// Any open beam is ended while the network still exists, so its end announcement is sent
        /// before the network is disposed; the static helpers are cleared last.
        /// </summary>
        public void Dispose()
        {
            SpellAmbience.StopAll();
            if (_beam != null)
            {
                EndBeam("session ended");
            }
            SpellHitResolver.KillCredited -= OnKillCredited;
            _network?.Dispose();
            _renderer.Dispose();
            _runtime.Dispose();
            _payloads.Clear();
            RecentCasts.Clear();
            Offerings.Clear();
            EndowedPuppets.Clear();
            PoisonFountain.Clear();
            SpellFire.Clear();
        }
    }
}
