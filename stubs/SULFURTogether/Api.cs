// Stand-in for the multiplayer mod's API. Without the mod's plug-in (Session.cs) no session runs and
// nothing is sent or shared; with it, each call answers from the session it runs between example
// processes on this machine.
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;

namespace SULFURTogether.Api
{
    public enum SessionRole
    {
        None,
        Host,
        Client,
    }

    public enum ExternalDelivery
    {
        ReliableOrdered,
    }

    public enum ExternalTarget
    {
        ServerOnly,
        BroadcastToAll,
        Direct,
    }

    /// <summary>One player in the session's roster.</summary>
    public sealed class ExternalPeer
    {
        internal ExternalPeer(string peerId, int playerIndex, bool isLocal)
        {
            PeerId = peerId;
            PlayerIndex = playerIndex;
            IsLocal = isLocal;
            IsHost = playerIndex == 0;
        }

        public string PeerId { get; }

        public int PlayerIndex { get; }

        public bool IsLocal { get; }

        public bool IsHost { get; }
    }

    /// <summary>The current session: none, with an empty roster, until the mod opens one.</summary>
    public static class NetSessionInfo
    {
        public static SessionRole Role => Loopback.Role;

        public static bool FriendlyFireEnabled => Loopback.FriendlyFire;

        public static IReadOnlyList<ExternalPeer> Peers => Loopback.Peers;
    }

    /// <summary>Named message channels other mods register. Each message reaches the handler on the game's thread.</summary>
    public static class NetExternalChannel
    {
        private static readonly Dictionary<string, Action<string, byte[]>> Handlers
            = new Dictionary<string, Action<string, byte[]>>(StringComparer.Ordinal);

        /// <summary>Registers the handler for a channel until the returned registration is disposed.</summary>
        public static IDisposable Register(string channelId, Action<string, byte[]> handler)
        {
            if (string.IsNullOrEmpty(channelId) || handler == null)
            {
                throw new ArgumentException("A channel needs an id and a handler.");
            }
            if (Handlers.ContainsKey(channelId))
            {
                throw new InvalidOperationException("The channel '" + channelId + "' is already registered.");
            }
            Handlers.Add(channelId, handler);
            return new Registration(() => Handlers.Remove(channelId));
        }

        /// <summary>Stand-in only: how many channel messages have arrived on this machine so far.</summary>
        public static int Arrived => Loopback.Arrived;

        /// <summary>False when nothing could carry the message: no session, no such channel here, or no one to take it.</summary>
        public static bool Send(string channelId, byte[] payload, ExternalDelivery delivery, ExternalTarget target)
            => Send(channelId, payload, delivery, target, null);

        public static bool Send(string channelId, byte[] payload, ExternalDelivery delivery, ExternalTarget target,
            string peerId)
        {
            return NetSessionInfo.Role != SessionRole.None && Handlers.ContainsKey(channelId)
                && Loopback.Send(channelId, payload, target, peerId);
        }

        internal static void Deliver(string channelId, string senderPeerId, byte[] payload)
        {
            if (Handlers.TryGetValue(channelId, out Action<string, byte[]> handler)) handler(senderPeerId, payload);
        }
    }

    /// <summary>
    /// Spawns named for everyone: each side names the units it spawns in order, and the host's spawns by a
    /// registered owner appear on every client under the host's name. With no session nothing is named.
    /// </summary>
    public static class NetExternalSpawns
    {
        internal static readonly HashSet<MonoBehaviour> Owners = new HashSet<MonoBehaviour>();

        public static IDisposable RegisterHostAuthoritativeOwner(MonoBehaviour owner)
        {
            Owners.Add(owner);
            return new Registration(() => Owners.Remove(owner));
        }

        /// <summary>0 when the unit has no shared name.</summary>
        public static int GetSpawnId(Component unit) => Loopback.NameOf(unit);

        public static Component ResolveSpawn(int spawnId) => Loopback.Resolve(spawnId);
    }

    /// <summary>Pickups lying in the level are shared between players in a session; the host grants each once.</summary>
    public static class NetExternalWorldItems
    {
        public static bool IsShared(Component pickup) => Loopback.Role != SessionRole.None && pickup is Pickup;

        public static bool Consume(Component pickup) => IsShared(pickup) && Loopback.Consume((Pickup)pickup);
    }

    /// <summary>Undoes a registration once.</summary>
    internal sealed class Registration : IDisposable
    {
        private Action _undo;

        internal Registration(Action undo)
        {
            _undo = undo;
        }

        public void Dispose()
        {
            _undo?.Invoke();
            _undo = null;
        }
    }
}
