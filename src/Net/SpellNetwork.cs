using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using Unity.Mathematics;
using UnholyRites.Combat;
using UnholyRites.Spells;
using UnholyRites.Spells.Casting;
using UnholyRites.Spells.Runtime;
using UnityEngine;

namespace UnholyRites.Net
{
    /// <summary>
    /// Other players' casts, as seen from here.<para/>
    ///
    /// This class sends which spell was cast, from where and where to, and this
    /// machine casts it itself: its own projectiles and its own beams. What the
    /// host sends back is the one thing that cannot be computed locally, which
    /// body died.
    /// </summary>
    internal sealed class SpellNetwork : IDisposable
    {
        // ---------------------------------------------------------------- seams

        /// <summary>
        /// How long, in seconds, the caster waits between aims for a beam.
        /// </summary>
        internal const float BeamAimInterval = 0.1f;

        /// <summary>
        /// How long a replayed beam runs with no aim before its owner is taken to
        /// have gone silent.
        ///
        /// A cast takes many aims, so this is a long silence: far above a lost
        /// packet, and far below anything a player would allow to happen in
        /// their own game.
        /// </summary>
        private const float BeamSilence = 3f;

        // ---------------------------------------------------------------- state

        private readonly SpellCatalog _catalog;
        private readonly SpellRuntime _runtime;
        private readonly SpellHitResolver _hits;
        private readonly PayloadTable _payloads;

        private ISpellTransport _transport;

        // At most one wind-up per peer.
        private readonly Dictionary<string, int> _windups = new Dictionary<string, int>();

        // The beam each player is holding here, replayed. Keyed by peer, because
        // the roster index moves when a player joins or leaves.
        private readonly Dictionary<string, RemoteBeam> _beams = new Dictionary<string, RemoteBeam>();

        // The silent ones, gathered before the sweep changes the table.
        private readonly List<string> _silent = new List<string>();

        // Logging a bad packet once per packet is an amplification vector; the
        // first few and every fiftieth are enough to know the sender is confused.
        private int _rejected;

        internal SpellNetwork(SpellCatalog catalog, SpellRuntime runtime, SpellHitResolver hits, PayloadTable payloads)
        {
            _catalog = catalog;
            _runtime = runtime;
            _hits = hits;
            _payloads = payloads;

            _transport = SpellTransports.Create();
            if (_transport != null)
            {
                _transport.Received += OnReceived;

                try { _spawnOwner = _transport.RegisterHostSpawnOwner(Plugin.Behaviour); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("The session would not take responsibility for raised units, " +
                        "so they will exist only on the machine that raised them: " + ex.Message);
                }

                Session.Current = new SessionWorld(_transport);
            }

            // Both directions: what this client's own kills are worth goes to
            // the host, and the host's endowments go to the clients.
            Offerings.Claimed += OnClaimed;
            Offerings.Endowed += OnEndowed;

            // Where a kill settled on the host becomes a verdict for the clients.
            SpellHitResolver.KillSettled += OnKillSettled;
        }

        private IDisposable _spawnOwner;

        /// <summary>
        /// What did, or did not, die of a cast, sent by the host to everyone.
        /// Skipped only for branch 0 when the kill was this machine's own.
        /// </summary>
        private void OnKillSettled(uint castSeed, ushort branch, float3 point, float3 direction, float maxHealth, bool mine)
        {
            // Verdicts are decided on the host, so only the host sends them; a client or solo
            // machine returns here.
            if (_transport == null || Role != SpellSessionRole.Host)
                return;
            if (branch == 0 && mine)
                return;

            _transport.Broadcast(
                SpellCastMessage.Killed(castSeed, branch, point, direction, maxHealth).Encode(), null);
        }

        /// <summary>
        /// Say what this client's own kills and cashings are worth, to the host.
        /// Sent as it happens rather than at life end.
        /// </summary>
        private void OnClaimed(uint seed, float perBody)
        {
            if (_transport == null || Role != SpellSessionRole.Client)
                return;
            _transport.SendToHost(SpellCastMessage.Offer(seed, perBody).Encode());
        }

        /// <summary>
        /// The host's address for a unit it raised, sent to the clients as it
        /// happens. A unit the host cannot name is not worth a packet.
        /// </summary>
        private void OnEndowed(Unit unit, float perBody)
        {
            if (_transport == null || Role != SpellSessionRole.Host || unit == null)
                return;

            // A name of zero or below means the host has no name for this unit, so no packet is
            // sent.
            int name = _transport.NameSpawnedUnit(unit);
            if (name <= 0)
                return;

            // A unit with no unitSO is sent with definition 0.
            ushort definition = unit.unitSO != null ? unit.unitSO.id.value : (ushort)0;
            _transport.Broadcast(SpellCastMessage.Endow(name, definition, perBody).Encode(), null);
        }

        // ------------------------------------------------------------- outbound

        internal SpellSessionRole Role
        { get { return _transport != null ? _transport.Role : SpellSessionRole.Offline; } }

        /// <summary>Whether this machine is the one entitled to damage. True solo and on a host.</summary>
        internal bool ResolvesOwnDamage
        { get { return Role != SpellSessionRole.Client; } }

        /// <summary>
        /// True only inside a session with friendly fire switched on, read fresh
        /// from the API rather than cached: the player can turn it off between
        /// casts. Always false solo.
        /// </summary>
        internal bool FriendlyFire
        { get { return _transport != null && _transport.FriendlyFireEnabled; } }

        /// <summary>
        /// Solo and host casts resolve as Local; a client's own casts go out as Own.
        /// </summary>
        internal CastAuthority OwnAuthority
        { get { return ResolvesOwnDamage ? CastAuthority.Local : CastAuthority.Own; } }

        /// <summary>False when nothing was sent, so the caller knows
        /// whether it was worth wrapping the target.</summary>
        internal bool Announce(SpellMessageKind kind, in CastTarget target, uint seed, SpellKey[] program)
        {
            if (_transport == null || Role == SpellSessionRole.Offline)
                return false;

            // A sequence that cannot be sent has to be refused here, loudly,
            // rather than forwarded as a different spell.
            if (program == null || program.Length == 0 || program.Length > SpellCastMessage.MaxProgram)
            {
                // Only programs of 1 to 32 spells are sent. A null program is logged as 0 spells.
                Plugin.Log.LogWarning(
                    "A " + kind + " carried " + (program != null ? program.Length : 0) + " spells, which is not " +
                    "something that can be sent, so it was not. Other players will not see it.");
                return false;
            }

            // Each encoded position is read back through SpellOrder.KeyAt. A key that does not
            // come back as itself has no position of its own, and would arrive elsewhere as a
            // different spell.
            var msg = SpellCastMessage.From(kind, in target, seed, program);
            for (int i = 0; i < msg.Program.Length; i++)
            {
                if (SpellOrder.KeyAt(msg.Program[i]) != program[i])
                {
                    Plugin.Log.LogWarning(
                        "Spell '" + program[i] + "' has no position in SpellOrder, so the cast was not " +
                        "sent. Other players will not see it.");
                    return false;
                }
            }

            // Reached only once the whole program has passed, so a refused cast sends nothing at
            // all.
            Send(msg.Encode());
            return true;
        }

        internal void AnnounceCancel()
        {
            if (_transport == null || Role == SpellSessionRole.Offline)
                return;
            Send(SpellCastMessage.Cancel().Encode());
        }

        internal void AnnounceBeamAim(in CastTarget target, uint seed)
        {
            if (_transport == null || Role == SpellSessionRole.Offline)
                return;
            Send(SpellCastMessage.Aim(in target, seed).Encode());
        }

        internal void AnnounceBeamEnd()
        {
            if (_transport == null || Role == SpellSessionRole.Offline)
                return;
            Send(SpellCastMessage.BeamClosed().Encode());
        }

        /// <summary>
        /// Drive every replayed beam and close any that has gone quiet. Called
        /// each frame by the plugin.
        ///
        /// The quiet ones are gathered first and closed after the sweep, since
        /// closing changes the table.
        /// </summary>
        internal void Tick(float now)
        {
            if (_beams.Count == 0)
                return;

            foreach (var pair in _beams)
            {
                // With a 3 s silence, a beam last heard at 10.0 is closed on the first tick after
                // 13.0. At a 0.1 s aim interval that is about 30 aims in a row that did not
                // arrive.
                if ((now - pair.Value.LastHeard) > BeamSilence)
                    _silent.Add(pair.Key);
                else
                    pair.Value.Channel.Drive(now);
            }
            // Removing from a Dictionary while it is being enumerated throws
            // InvalidOperationException, so the closes wait until the foreach is done.
            for (int i = 0; i < _silent.Count; i++)
                CloseBeam(_silent[i], "went quiet");
            // The list is reused every frame. Clearing it here keeps this frame's names out of the
            // next sweep.
            _silent.Clear();
        }

        /// <summary>One place that closes a replayed beam, so the log names why
        /// and how long it ran.</summary>
        private void CloseBeam(string peerId, string why)
        {
            RemoteBeam beam;
            // A null or unknown peer closes nothing, so callers may call this without checking
            // first.
            if (peerId == null || !_beams.TryGetValue(peerId, out beam))
                return;
            _beams.Remove(peerId);
            beam.Channel.Close();
            Plugin.Log.LogInfo("Closed the beam replayed for '" + peerId + "' (" + (why ?? "ended") + "): "
                + (Time.time - beam.OpenedAt).ToString("0.#") + "s, " + beam.Aims + " aims, "
                + beam.Channel.Ticks + " ticks.");
        }

        /// <summary>
        /// Assumes a transport. Every caller returns first when there is none.
        /// </summary>
        private void Send(byte[] payload)
        {
            // The host relays. A client sends one copy; the host fans it out.
            if (Role == SpellSessionRole.Host)
                _transport.Broadcast(payload, null);
            else
                _transport.SendToHost(payload);
        }

        // -------------------------------------------------------------- inbound

        /// <summary>
        /// The receive path is the whole defence: a hostile peer's garbage must
        /// reach this untouched and be refused without throwing.
        /// </summary>
        private void OnReceived(string senderPeerId, byte[] payload)
        {
            SpellCastMessage msg;
            string reason;
            // Undecodable bytes are counted and dropped, never thrown on, and never relayed.
            if (!SpellCastMessage.TryDecode(payload, out msg, out reason))
            {
                Reject(senderPeerId, reason);
                return;
            }

            // Cancel, aim and end carry no program, so they are handled before any catalog lookup.
            // They are relayed even when nothing here matched.
            if (msg.Kind == SpellMessageKind.WindupCancel)
            {
                RetireWindup(senderPeerId);
                Relay(payload, senderPeerId);
                return;
            }

            // Where a held beam points now. Only the beam of the same cast moves.
            if (msg.Kind == SpellMessageKind.BeamAim)
            {
                RemoteBeam held;
                // An aim for another seed, or from a peer with no beam here, moves nothing and
                // refreshes nothing. A stale cast's aims therefore cannot keep a newer beam alive.
                if (_beams.TryGetValue(senderPeerId, out held) && held.Seed == msg.Seed)
                {
                    var aim = msg.ToTarget();
                    held.Channel.Aim(in aim);
                    // This refresh is what keeps Tick from closing the beam.
                    held.LastHeard = Time.time;
                    held.Aims++;
                }
                Relay(payload, senderPeerId);
                return;
            }

            if (msg.Kind == SpellMessageKind.BeamEnd)
            {
                CloseBeam(senderPeerId, null);
                Relay(payload, senderPeerId);
                return;
            }

            // What a client says its own kills were worth, settled on the host.
            if (msg.Kind == SpellMessageKind.Offering)
            {
                // Claims only matter on the host. A client drops them, and they are never relayed.
                if (Role == SpellSessionRole.Host)
                {
                    // A modded client that claims more is capped in the open
                    // rather than obeyed.
                    float offered = Math.Min(msg.Offering, SpellCastMessage.MaxClaimedOffering);
                    if (offered < msg.Offering)
                        ReportOverclaim(senderPeerId, msg.Offering);

                    Offerings.Receive(msg.Seed, offered);
                }
                return;
            }

            // The host's verdict on what a cast killed.
            if (msg.Kind == SpellMessageKind.Kill)
            {
                // Only clients play the host's verdict. The host produced it, and it is not
                // relayed.
                if (Role == SpellSessionRole.Client)
                {
                    float heardAt = Time.time;
                    // Subject 0 means no branch. The short-circuit then skips ReplayKill entirely.
                    bool played = msg.Subject > 0 && _hits.ReplayKill(
                        _runtime, msg.Seed, msg.Subject, msg.Point, msg.Direction, heardAt);
                    bool slain;
                    RecentCasts.Record cast;
                    // The kill is credited here only when the seed matches a recent cast of this
                    // machine's own.
                    slain = RecentCasts.TryGet(msg.Seed, heardAt, out cast) && cast.Mine;
                    if (slain)
                        SpellHitResolver.CreditKill(msg.Seed, msg.Offering);
                    Plugin.Log.LogInfo("The host says cast " + msg.Seed + " killed: mine=" + slain + ", "
                        + (msg.Subject > 0
                            ? "branch " + msg.Subject + (played ? " played here." : " not played: this machine has no such cast.")
                            : "no branch."));
                }
                return;
            }

            // A unit the host raised and what it is worth, played on the clients.
            if (msg.Kind == SpellMessageKind.Endowment)
            {
                // For an endowment the Seed field carries the host's unit name, hence the int
                // cast.
                if (Role == SpellSessionRole.Client)
                    EndowedPuppets.Endow((int)msg.Seed, msg.Subject, msg.Offering);
                return;
            }

            SpellDefinition[] defs;
            // Every remaining kind carries a program. One that does not resolve against this
            // machine's catalog is refused and not relayed.
            if (!msg.TryResolve(_catalog, out defs, out reason))
            {
                Reject(senderPeerId, reason);
                return;
            }

            // The spell is rebuilt from this machine's own definitions; only the keys came over
            // the wire.
            var spell = SpellCompiler.Compile(defs, _catalog);

            // Refused rather than downgraded, and loudly: a cast that compiles
            // to a beam when this machine's own definitions say otherwise means
            // the sender is running a different build.
            if (msg.Kind == SpellMessageKind.Cast && spell.IsBeam)
            {
                Reject(senderPeerId, "a cast that compiles to a beam here; the sender's build differs");
                return;
            }

            var target = msg.ToTarget();
            float now = Time.time;

            if (msg.Kind == SpellMessageKind.WindupBegin)
            {
                // One wind-up per peer. A second Begin without a Cancel must not
                // stack a flock on top of the last.
                RetireWindup(senderPeerId);

                // A fresh group lets every piece of this wind-up be retired together through
                // RetireGroup.
                int group = SpellGroups.Next();
                _windups[senderPeerId] = group;
                SpellCaster.BeginWindup(
                    spell, _runtime, in target, msg.Seed, now, group, false,
                    Plugin.VoxelDensity.Value);

                // "A wizard is winding up something large." Over there, near where
                // the other player's spell appears.
                SpellAudio.Chant(spell.Element,
                    target.HasPoint ? target.Point : target.Caster,
                    SpellScale.Power(spell.TotalCost));

                Relay(payload, senderPeerId);
                return;
            }

            if (msg.Kind == SpellMessageKind.BeamBegin)
            {
                // A wind-up leading into a beam is culminated before the beam opens.
                if (RetireWindup(senderPeerId))
                    SpellCaster.Culminate(spell, _runtime, in target, msg.Seed, now, false,
                        Plugin.VoxelDensity.Value);

                // One beam per peer, like one wind-up: a second Begin without an End
                // must retire the first beam's runs.
                CloseBeam(senderPeerId, "replaced");
                // The previous beam is already closed here, so a refused BeamBegin still ends the
                // beam before it.
                if (!spell.IsBeam)
                {
                    Reject(senderPeerId, "a beam was announced for a program that does not channel");
                    return;
                }

                // On the host this may log an unattributed peer, once per refusal under the same
                // throttle.
                var channel = new BeamChannel(spell, _runtime, _hits, in target, msg.Seed,
                    AuthorityFor(senderPeerId), now, Plugin.VoxelDensity.Value);
                // LastHeard starts at the begin time, so the first aim has 3 s to arrive.
                _beams[senderPeerId] = new RemoteBeam
                {
                    Channel = channel, Seed = msg.Seed, LastHeard = now, OpenedAt = now,
                };
                Plugin.Log.LogInfo("Replaying a beam from '" + senderPeerId + "': "
                    + channel.Figures + "/" + spell.EmissionCount + " figures x "
                    + spell.BeamArchetype.Damage.ToString("0.#") + " / "
                    + spell.BeamArchetype.TickInterval.ToString("0.##") + "s.");
                // A beam with fewer figures than the spell emits is still kept and driven.
                if (channel.Figures < spell.EmissionCount)
                    Plugin.Log.LogWarning("The runtime was full, so only " + channel.Figures
                        + " of " + spell.EmissionCount + " beam figures could be drawn for '"
                        + senderPeerId + "'.");

                SpellAudio.Cast(spell.Element, target.Origin, SpellScale.Power(spell.TotalCost));
                Relay(payload, senderPeerId);
                return;
            }

            // A pending wind-up from this peer culminates before the cast itself is played.
            if (RetireWindup(senderPeerId))
                SpellCaster.Culminate(spell, _runtime, in target, msg.Seed, now, false,
                    Plugin.VoxelDensity.Value);

            // Authority decides who a peer's projectile may hurt here.
            SpellCaster.Cast(spell, _runtime, /*wizard*/ null, _payloads, in target,
                msg.Seed, now, Plugin.VoxelDensity.Value, AuthorityFor(senderPeerId));

            SpellAudio.Cast(spell.Element, target.Origin, SpellScale.Power(spell.TotalCost));
            Relay(payload, senderPeerId);
        }

        // --------------------------------------------------------------- trust

        /// <summary>
        /// The authority a cast from this peer earns on this machine.<para/>
        ///
        /// Off the host a peer's cast is only drawn. On the host it is replayed
        /// for the player the peer is in the roster; one that cannot be placed
        /// is reported.
        /// </summary>
        private CastAuthority AuthorityFor(string senderPeerId)
        {
            // Off the host, damage from other players' casts is never resolved here.
            if (Role != SpellSessionRole.Host)
                return CastAuthority.VisualOnly;

            // -1 when the peer is empty or not in the roster.
            int index = _transport.ResolvePlayerIndex(senderPeerId);
            var authority = CastAuthority.Replayed(index);
            if (authority.SuppressDamage)
                ReportUnattributed(senderPeerId, index);

            return authority;
        }

        /// <summary>
        /// A cast from a peer the host could not place in its roster. It is drawn
        /// without resolving damage, and since that is invisible, it is reported.
        /// </summary>
        private void ReportUnattributed(string senderPeerId, int index)
        {
            _unattributed++;
            // Logs on the 1st, 2nd, 3rd, 50th, 100th and so on.
            if (_unattributed <= 3 || _unattributed % 50 == 0)
                Plugin.Log.LogWarning("A cast from '" + senderPeerId + "' could not be attributed to a player "
                    + "(roster index " + index + "), so it was drawn without resolving damage. "
                    + "(" + _unattributed + " so far.)");
        }
        private int _unattributed;

        // -------------------------------------------------------------- plumbing

        /// <summary>Host only: pass a message on to everyone but whoever sent it.</summary>
        private void Relay(byte[] payload, string senderPeerId)
        {
            // On a client nothing is passed on; the host already fans out what it receives.
            if (Role == SpellSessionRole.Host)
                _transport.Broadcast(payload, senderPeerId);
        }

        /// <summary>
        /// True only when a wind-up was actually retired. Callers use that to decide whether to
        /// culminate.
        /// </summary>
        private bool RetireWindup(string peerId)
        {
            int group;
            if (peerId == null || !_windups.TryGetValue(peerId, out group))
                return false;
            _windups.Remove(peerId);
            _runtime.RetireGroup(group);
            return true;
        }

        /// <summary>First occurrences, and every fiftieth after, so a flood of
        /// identical refusals says so instead of vanishing into the log.</summary>
        private void ReportOverclaim(string senderPeerId, float claimed)
        {
            _overclaimed++;
            if (_overclaimed <= 3 || _overclaimed % 50 == 0)
                Plugin.Log.LogWarning("'" + senderPeerId + "' claimed a rite was given " + claimed.ToString("0")
                    + ", above the " + SpellCastMessage.MaxClaimedOffering.ToString("0") + " a peer may claim, "
                    + "so it was capped. (" + _overclaimed + " so far.)");
        }
        private int _overclaimed;

        private void Reject(string senderPeerId, string reason)
        {
            _rejected++;
            if (_rejected <= 3 || _rejected % 50 == 0)
                Plugin.Log.LogWarning("Dropped a cast from '" + senderPeerId + "': " + reason + ". "
                    + "(" + _rejected + " dropped so far.)");
        }

        public void Dispose()
        {
            _windups.Clear();

            // Each replayed beam is closed before the table is emptied, so no channel outlives the
            // class.
            foreach (var pair in _beams)
                pair.Value.Channel.Close();
            _beams.Clear();
            _silent.Clear();

            Offerings.Claimed -= OnClaimed;
            Offerings.Endowed -= OnEndowed;
            SpellHitResolver.KillSettled -= OnKillSettled;
            // Leaves a session object in place rather than null after disposal.
            Session.Current = NoSession.Instance;
            _spawnOwner?.Dispose();
            _spawnOwner = null;
            if (_transport != null)
            {
                // Unsubscribed before the transport is disposed, so no message arrives
                // mid-teardown.
                _transport.Received -= OnReceived;
                _transport.Dispose();
                _transport = null;
            }
        }

        /// <summary>
        /// A class, not a struct, so updating a looked-up entry changes the one stored in the table
        /// without writing it back.
        /// </summary>
        private sealed class RemoteBeam
        {
            internal BeamChannel Channel;
            internal uint Seed;
            internal float LastHeard;
            internal float OpenedAt;
            internal int Aims;
        }
    }
}
