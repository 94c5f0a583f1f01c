// Stand-in for the multiplayer mod itself: its plug-in and a plain session between example processes
// on this machine, over the loopback address, with one TCP connection per client. It carries the
// channels' messages, names spawns and shows the host's own spawns on the clients, shares the pickups
// lying in the level, stands a body in for each other player where they stand, and passes the host's
// health on to the clients. It is not the mod's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using SULFURTogether.Api;
using UnityEngine;

namespace SULFURTogether
{
    /// <summary>The mod's plug-in: opens the session it was asked for as it loads, and runs it on the game's frames.</summary>
    [BepInPlugin(Guid, "SULFUR Together", "1.0.0")]
    public sealed class TogetherPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.branedor.sulfur.together";

        private static SessionRole s_Role;
        private static int s_Port;
        private static bool s_FriendlyFire;
        private Harmony _harmony;

        /// <summary>Stand-in only: the session the plug-in opens when it loads, as the mod's menu would: host on a port, or join the host there.</summary>
        public static void Open(SessionRole role, int port, bool friendlyFire)
        {
            s_Role = role;
            s_Port = port;
            s_FriendlyFire = friendlyFire;
        }

        private void Awake()
        {
            _harmony = new Harmony(Guid);
            _harmony.Patch(AccessTools.Method(typeof(UnitSO), nameof(UnitSO.SpawnUnitAsync)),
                postfix: new HarmonyMethod(typeof(Loopback), nameof(Loopback.Spawned)));
            Loopback.Start(s_Role, s_Port, s_FriendlyFire, Logger);
        }

        private void Update() => Loopback.Pump();

        private void OnDestroy()
        {
            Loopback.Stop();
            _harmony.UnpatchSelf();
        }
    }
}

namespace SULFURTogether.Api
{
    /// <summary>The session: its roster, the connections, and what arrives, handed on during the game's frames.</summary>
    internal static class Loopback
    {
        private enum Frame : byte { Welcome = 1, Roster, Message, Presence, Spawn, Health, Taken, Claim, Granted }

        /// <summary>One TCP connection: the host's to a client, or a client's to the host.</summary>
        private sealed class Link
        {
            internal TcpClient Socket;
            internal BinaryWriter Writer;
            internal string PeerId;
        }

        internal static SessionRole Role;
        internal static bool FriendlyFire;
        internal static IReadOnlyList<ExternalPeer> Peers = Array.Empty<ExternalPeer>();
        internal static int Arrived;

        private static string s_LocalId;
        private static ManualLogSource s_Log;
        private static TcpListener s_Listener;
        private static int s_NextIndex = 1;
        private static readonly List<Link> Links = new List<Link>();
        private static readonly ConcurrentQueue<Action> Inbox = new ConcurrentQueue<Action>();

        // Names: each unit spawned here, and the unit kinds seen, to show the host's spawns.
        private static readonly Dictionary<Unit, int> Names = new Dictionary<Unit, int>();
        private static readonly Dictionary<int, Unit> Named = new Dictionary<int, Unit>();
        private static readonly Dictionary<ushort, UnitSO> Kinds = new Dictionary<ushort, UnitSO>();
        private static int s_LastName;
        private static int s_Mirroring;

        // The other players' bodies here and where they last stood; what was last sent of this side.
        private static readonly Dictionary<string, Unit> Bodies = new Dictionary<string, Unit>();
        private static readonly Dictionary<string, Vector3> Stands = new Dictionary<string, Vector3>();
        private static readonly Dictionary<(bool, int), float> SentHealth = new Dictionary<(bool, int), float>();
        private static Vector3 s_SentAt = new Vector3(float.NaN, 0f, 0f);

        // Pickups: those the host has granted, and a client's claims waiting for the host's answer.
        private static readonly HashSet<string> Granted = new HashSet<string>();
        private static readonly ConcurrentDictionary<int, TaskCompletionSource<bool>> Claims = new ConcurrentDictionary<int, TaskCompletionSource<bool>>();
        private static int s_Claim;

        internal static void Start(SessionRole role, int port, bool friendlyFire, ManualLogSource log)
        {
            s_Log = log;
            if (role == SessionRole.Host)
            {
                s_LocalId = "host";
                Peers = new[] { new ExternalPeer(s_LocalId, 0, true) };
                s_Listener = new TcpListener(IPAddress.Loopback, port);
                s_Listener.Start();
                new Thread(Accept) { IsBackground = true }.Start();
                FriendlyFire = friendlyFire;
                Role = role;
                log.LogInfo("Hosting a session on port " + port + ", friendly fire " + (friendlyFire ? "on." : "off."));
            }
            else if (role == SessionRole.Client)
            {
                // The host may still be starting: it is tried for ten seconds.
                TcpClient socket = null;
                for (var clock = Stopwatch.StartNew(); socket == null; Thread.Sleep(100))
                {
                    try
                    {
                        socket = new TcpClient();
                        socket.Connect(IPAddress.Loopback, port);
                    }
                    catch (SocketException) when (clock.Elapsed < TimeSpan.FromSeconds(10))
                    {
                        socket.Dispose();
                        socket = null;
                    }
                }
                var link = new Link { Socket = socket, Writer = new BinaryWriter(socket.GetStream()), PeerId = "host" };
                var reader = new BinaryReader(socket.GetStream());
                // The host's welcome, then its roster.
                Receive(link, reader);
                Receive(link, reader);
                lock (Links) Links.Add(link);
                new Thread(() => Read(link, reader)) { IsBackground = true }.Start();
                Role = role;
                ExternalPeer self = Peers.First(p => p.IsLocal);
                log.LogInfo("Joined the session on port " + port + " as '" + self.PeerId + "' (player " + self.PlayerIndex
                    + "), friendly fire " + (FriendlyFire ? "on." : "off."));
            }
        }

        internal static void Stop()
        {
            Role = SessionRole.None;
            s_Listener?.Stop();
            lock (Links)
            {
                foreach (Link link in Links) link.Socket.Close();
                Links.Clear();
            }
        }

        private static void Accept()
        {
            while (true)
            {
                TcpClient socket;
                try { socket = s_Listener.AcceptTcpClient(); }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { return; }
                int index = s_NextIndex++;
                var link = new Link { Socket = socket, Writer = new BinaryWriter(socket.GetStream()), PeerId = "client-" + index };
                Write(link, w => w.Write(link.PeerId), Frame.Welcome);
                lock (Links)
                {
                    Links.Add(link);
                    Peers = Peers.Concat(new[] { new ExternalPeer(link.PeerId, index, false) }).ToArray();
                }
                SendRoster();
                Inbox.Enqueue(() => s_Log.LogInfo("'" + link.PeerId + "' joined the session as player " + index + "."));
                new Thread(() => Read(link, new BinaryReader(socket.GetStream()))) { IsBackground = true }.Start();
            }
        }

        private static void Read(Link link, BinaryReader reader)
        {
            try
            {
                while (true) Receive(link, reader);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
            lock (Links)
            {
                if (!Links.Remove(link)) return;
                // A player who leaves is out of the roster at once; what they sent before stays to be handed on.
                Peers = Peers.Where(p => p.PeerId != link.PeerId).ToArray();
            }
            if (Role == SessionRole.Host) SendRoster();
            Inbox.Enqueue(() => s_Log.LogInfo(Role == SessionRole.Host ? "'" + link.PeerId + "' left the session." : "The host ended the session."));
        }

        // ------------------------------------------------------------ frames

        private static bool Write(Link link, Action<BinaryWriter> body, Frame frame)
        {
            try
            {
                lock (link)
                {
                    link.Writer.Write((byte)frame);
                    body(link.Writer);
                    link.Writer.Flush();
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>To every connection but one: on a client that is the host, which passes it on.</summary>
        private static bool WriteAll(Action<BinaryWriter> body, Frame frame, Link except = null)
        {
            Link[] links;
            lock (Links) links = Links.Where(l => l != except).ToArray();
            bool any = false;
            foreach (Link link in links) any |= Write(link, body, frame);
            return any;
        }

        private static void SendRoster()
        {
            ExternalPeer[] peers = Peers.ToArray();
            WriteAll(w =>
            {
                w.Write(FriendlyFire);
                w.Write(peers.Length);
                foreach (ExternalPeer p in peers)
                {
                    w.Write(p.PeerId);
                    w.Write(p.PlayerIndex);
                }
            }, Frame.Roster);
        }

        private static void Receive(Link from, BinaryReader r)
        {
            var frame = (Frame)r.ReadByte();
            switch (frame)
            {
                case Frame.Welcome:
                    s_LocalId = r.ReadString();
                    break;
                case Frame.Roster:
                    FriendlyFire = r.ReadBoolean();
                    var peers = new ExternalPeer[r.ReadInt32()];
                    for (int i = 0; i < peers.Length; i++)
                    {
                        string id = r.ReadString();
                        peers[i] = new ExternalPeer(id, r.ReadInt32(), id == s_LocalId);
                    }
                    Peers = peers;
                    break;
                case Frame.Message:
                    string channel = r.ReadString(), sender = r.ReadString(), to = r.ReadString();
                    var target = (ExternalTarget)r.ReadByte();
                    byte[] payload = r.ReadBytes(r.ReadInt32());
                    // The host knows who sent it by the connection it came on.
                    if (Role == SessionRole.Host) Route(channel, from.PeerId, target, to, payload, from);
                    else Deliver(channel, sender, payload);
                    break;
                case Frame.Presence:
                    string peer = r.ReadString();
                    Vector3 at = ReadVector(r);
                    if (Role == SessionRole.Host) WriteAll(w => { w.Write(peer); WriteVector(w, at); }, Frame.Presence, from);
                    Inbox.Enqueue(() => Stand(peer, at));
                    break;
                case Frame.Spawn:
                    int name = r.ReadInt32();
                    ushort kind = r.ReadUInt16();
                    Vector3 position = ReadVector(r);
                    Quaternion rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    Inbox.Enqueue(() => Mirror(name, kind, position, rotation));
                    break;
                case Frame.Health:
                    bool player = r.ReadBoolean();
                    int key = r.ReadInt32();
                    float health = r.ReadSingle();
                    Inbox.Enqueue(() => SetHealth(player, key, health));
                    break;
                case Frame.Taken:
                    string taken = r.ReadString();
                    Inbox.Enqueue(() => Take(taken));
                    break;
                case Frame.Claim:
                    int claim = r.ReadInt32();
                    string wanted = r.ReadString();
                    bool granted = Grant(wanted);
                    Write(from, w => { w.Write(claim); w.Write(granted); }, Frame.Granted);
                    if (granted)
                    {
                        WriteAll(w => w.Write(wanted), Frame.Taken, from);
                        Inbox.Enqueue(() => Take(wanted));
                    }
                    break;
                case Frame.Granted:
                    int answered = r.ReadInt32();
                    bool yes = r.ReadBoolean();
                    if (Claims.TryRemove(answered, out TaskCompletionSource<bool> waiting)) waiting.SetResult(yes);
                    break;
                default:
                    throw new IOException("unknown frame " + frame);
            }
        }

        private static void WriteVector(BinaryWriter w, Vector3 v)
        {
            w.Write(v.x);
            w.Write(v.y);
            w.Write(v.z);
        }

        private static Vector3 ReadVector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        // ------------------------------------------------------------ channels

        internal static bool Send(string channel, byte[] payload, ExternalTarget target, string peerId)
        {
            SendState();
            if (Role == SessionRole.Host) return Route(channel, s_LocalId, target, peerId ?? "", payload, null);
            return WriteAll(w => WriteMessage(w, channel, s_LocalId, target, peerId ?? "", payload), Frame.Message);
        }

        /// <summary>
        /// The host hands a message to itself and passes it on: ServerOnly stays here, BroadcastToAll goes to every
        /// player but its sender, Direct to the named peer.
        /// </summary>
        private static bool Route(string channel, string sender, ExternalTarget target, string to, byte[] payload, Link source)
        {
            bool any = false;
            if (target == ExternalTarget.ServerOnly || target == ExternalTarget.BroadcastToAll && sender != s_LocalId
                || target == ExternalTarget.Direct && to == s_LocalId)
            {
                Deliver(channel, sender, payload);
                any = true;
            }
            if (target == ExternalTarget.BroadcastToAll || target == ExternalTarget.Direct && to != s_LocalId)
            {
                Link[] links;
                lock (Links) links = Links.Where(l => l != source && (target == ExternalTarget.BroadcastToAll || l.PeerId == to)).ToArray();
                foreach (Link link in links) any |= Write(link, w => WriteMessage(w, channel, sender, target, to, payload), Frame.Message);
            }
            return any;
        }

        private static void WriteMessage(BinaryWriter w, string channel, string sender, ExternalTarget target, string to, byte[] payload)
        {
            w.Write(channel);
            w.Write(sender);
            w.Write(to);
            w.Write((byte)target);
            w.Write(payload.Length);
            w.Write(payload);
        }

        private static void Deliver(string channel, string sender, byte[] payload)
        {
            Interlocked.Increment(ref Arrived);
            Inbox.Enqueue(() => NetExternalChannel.Deliver(channel, sender, payload));
        }

        // ------------------------------------------------------------ the game's frames

        /// <summary>Each frame, once the level is there: the roster's players are in place, what arrived is handed on in order, then this side's state is sent.</summary>
        internal static void Pump()
        {
            GameManager game = StaticInstance<GameManager>.Instance;
            if (Role == SessionRole.None || game == null || game.PlayerUnit == null) return;

            // The roster in player order, the other players' bodies among them.
            List<Unit> players = Peers.OrderBy(p => p.PlayerIndex).Select(p => p.IsLocal ? game.PlayerUnit : Body(p.PeerId)).ToList();
            if (!players.SequenceEqual(game.Players.Select(p => p.playerUnit)))
            {
                game.Players.Clear();
                game.Players.AddRange(players.Select(u => new Player { playerUnit = u }));
            }
            foreach (string gone in Bodies.Keys.Where(id => Peers.All(p => p.PeerId != id)).ToList())
            {
                if (Bodies[gone] != null) UnityEngine.Object.Destroy(Bodies[gone].gameObject);
                Bodies.Remove(gone);
            }
            while (Inbox.TryDequeue(out Action arrived))
            {
                try { arrived(); }
                catch (Exception ex) { s_Log.LogError("A session message failed: " + ex); }
            }
            SendState();
        }

        /// <summary>
        /// Where this side's player stands and, from the host, the named units' and the players' health: sent each frame
        /// and ahead of each message this side sends, so a message never arrives before the state it follows.
        /// </summary>
        private static void SendState()
        {
            GameManager game = StaticInstance<GameManager>.Instance;
            if (game == null || game.PlayerUnit == null) return;
            Vector3 here = game.PlayerUnit.transform.position;
            if (!((here - s_SentAt).sqrMagnitude < 1e-4f))
            {
                s_SentAt = here;
                WriteAll(w => { w.Write(s_LocalId); WriteVector(w, here); }, Frame.Presence);
            }
            if (Role != SessionRole.Host) return;
            foreach (KeyValuePair<int, Unit> unit in Named) SendHealth(false, unit.Key, unit.Value);
            for (int i = 0; i < game.Players.Count; i++) SendHealth(true, i, game.Players[i].playerUnit);
        }

        private static void SendHealth(bool player, int key, Unit unit)
        {
            if (unit == null) return;
            float health = unit.Stats.GetStatus(EntityAttributes.Health);
            if (SentHealth.TryGetValue((player, key), out float sent) && sent == health) return;
            SentHealth[(player, key)] = health;
            WriteAll(w => { w.Write(player); w.Write(key); w.Write(health); }, Frame.Health);
        }

        private static void SetHealth(bool player, int key, float health)
        {
            GameManager game = StaticInstance<GameManager>.Instance;
            Unit unit = player ? (game != null && key < game.Players.Count ? game.Players[key].playerUnit : null) : Resolve(key) as Unit;
            if (unit == null) return;
            unit.Stats.SetStatus(EntityAttributes.Health, health, true);
            if (unit.CheckShouldDie()) unit.Die();
        }

        /// <summary>Another player's body here: a player's unit where they last stood.</summary>
        private static Unit Body(string peerId)
        {
            if (Bodies.TryGetValue(peerId, out Unit body) && body != null) return body;
            var go = new GameObject("Player " + peerId) { layer = Mathf.Max(0, LayerMask.NameToLayer("Player")) };
            go.transform.position = Stands.TryGetValue(peerId, out Vector3 at) ? at : Vector3.zero;
            body = go.AddComponent<Unit>();
            body.isPlayer = true;
            body.Stats.SetBaseAttribute(EntityAttributes.MaxHealth, 100f);
            body.Initialize(null);
            body.faction = FactionIds.Player;
            go.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            return Bodies[peerId] = body;
        }

        private static void Stand(string peerId, Vector3 at)
        {
            Stands[peerId] = at;
            if (Bodies.TryGetValue(peerId, out Unit body) && body != null) body.transform.position = at;
        }

        // ------------------------------------------------------------ spawns

        /// <summary>After the game spawns a unit: it gets the next name here, and a host's spawn by a registered owner appears on the clients.</summary>
        internal static void Spawned(MonoBehaviour owner, Task<Unit> __result)
        {
            Unit unit = __result != null && __result.IsCompletedSuccessfully ? __result.Result : null;
            if (Role == SessionRole.None || unit == null) return;
            if (unit.unitSO != null) Kinds[unit.unitSO.id.value] = unit.unitSO;
            int name = s_Mirroring > 0 ? s_Mirroring : s_LastName + 1;
            s_LastName = Math.Max(s_LastName, name);
            Names[unit] = name;
            Named[name] = unit;
            if (Role == SessionRole.Host && owner != null && NetExternalSpawns.Owners.Contains(owner) && unit.unitSO != null)
            {
                Vector3 at = unit.transform.position;
                Quaternion facing = unit.transform.rotation;
                WriteAll(w =>
                {
                    w.Write(name);
                    w.Write(unit.unitSO.id.value);
                    WriteVector(w, at);
                    w.Write(facing.x);
                    w.Write(facing.y);
                    w.Write(facing.z);
                    w.Write(facing.w);
                }, Frame.Spawn);
            }
        }

        private static void Mirror(int name, ushort kind, Vector3 at, Quaternion facing)
        {
            if (!Kinds.TryGetValue(kind, out UnitSO definition))
            {
                s_Log.LogWarning("The host spawned unit " + name + " of a kind this machine has not seen (" + kind + ").");
                return;
            }
            s_Mirroring = name;
            try { definition.SpawnUnitAsync(null, at, facing).Wait(); }
            finally { s_Mirroring = 0; }
        }

        internal static int NameOf(Component unit)
            => Role != SessionRole.None && unit is Unit u && Names.TryGetValue(u, out int name) ? name : 0;

        internal static Component Resolve(int name)
            => Role != SessionRole.None && Named.TryGetValue(name, out Unit unit) && unit != null ? unit : null;

        // ------------------------------------------------------------ pickups

        private static string Key(Pickup pickup)
        {
            Vector3 at = pickup.transform.position;
            return string.Format(CultureInfo.InvariantCulture, "{0} at {1:0.0} {2:0.0} {3:0.0}",
                pickup.ItemSO != null ? pickup.ItemSO.name : "?", at.x, at.y, at.z);
        }

        private static bool Grant(string key)
        {
            lock (Granted) return Granted.Add(key);
        }

        /// <summary>The host grants a pickup once, to itself or to the client that asks; it goes from every level.</summary>
        internal static bool Consume(Pickup pickup)
        {
            string key = Key(pickup);
            if (Role == SessionRole.Host)
            {
                if (!Grant(key)) return false;
                WriteAll(w => w.Write(key), Frame.Taken);
                Take(key);
                return true;
            }
            var answer = new TaskCompletionSource<bool>();
            int claim = Interlocked.Increment(ref s_Claim);
            Claims[claim] = answer;
            bool granted = WriteAll(w => { w.Write(claim); w.Write(key); }, Frame.Claim)
                && answer.Task.Wait(TimeSpan.FromSeconds(5)) && answer.Task.Result;
            Claims.TryRemove(claim, out _);
            if (granted) Take(key);
            return granted;
        }

        private static void Take(string key)
        {
            InteractionManager items = StaticInstance<InteractionManager>.Instance;
            Pickup lying = items != null ? items.pickups.FirstOrDefault(p => p != null && Key(p) == key) : null;
            if (lying != null) items.RemovePickup(lying);
        }
    }
}
