// Stand-in for the multiplayer mod's API: no session ever runs, so nothing is sent or shared.
using System;
using System.Collections.Generic;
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
        public string PeerId { get; }

        public int PlayerIndex { get; }

        public bool IsLocal { get; }

        public bool IsHost { get; }
    }

    /// <summary>The current session: here always none, with an empty roster.</summary>
    public static class NetSessionInfo
    {
        public static SessionRole Role => SessionRole.None;

        public static bool FriendlyFireEnabled => false;

        public static IReadOnlyList<ExternalPeer> Peers { get; } = Array.Empty<ExternalPeer>();
    }

    /// <summary>Named message channels other mods register. With no session, sends go nowhere.</summary>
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

        /// <summary>False: there is no session to carry the message.</summary>
        public static bool Send(string channelId, byte[] payload, ExternalDelivery delivery, ExternalTarget target)
            => Send(channelId, payload, delivery, target, null);

        public static bool Send(string channelId, byte[] payload, ExternalDelivery delivery, ExternalTarget target,
            string peerId)
        {
            return NetSessionInfo.Role != SessionRole.None && Handlers.ContainsKey(channelId);
        }
    }

    /// <summary>Spawns the host owns and names for everyone. With no session nothing is named.</summary>
    public static class NetExternalSpawns
    {
        private static readonly HashSet<MonoBehaviour> Owners = new HashSet<MonoBehaviour>();

        public static IDisposable RegisterHostAuthoritativeOwner(MonoBehaviour owner)
        {
            Owners.Add(owner);
            return new Registration(() => Owners.Remove(owner));
        }

        /// <summary>0: the unit has no shared name.</summary>
        public static int GetSpawnId(Component unit) => 0;

        public static Component ResolveSpawn(int spawnId) => null;
    }

    /// <summary>Pickups shared between players. With no session, none is shared.</summary>
    public static class NetExternalWorldItems
    {
        public static bool IsShared(Component pickup) => false;

        public static bool Consume(Component pickup) => false;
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
