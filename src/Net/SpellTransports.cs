using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using SULFURTogether.Api;
using UnholyRites.Combat;
using UnityEngine;

namespace UnholyRites.Net
{
    /// <summary>
    /// The one seam where SULFUR Together is named.
    ///
    /// A loaded plugin is the check, never a pinned <c>BepInDependency</c>:
    /// depending on it would let BepInEx refuse the whole game the day the other
    /// mod's id changed, when the cost of not seeing it is only this feature.
    /// The reference is behind <see cref="SulfurTogetherTransport"/>, so that
    /// class is never loaded where the mod is not there.
    ///
    /// A refusal is logged, so that "other players can't see my magic" has an
    /// answer the day somebody types it.
    /// </summary>
    internal static class SpellTransports
    {
        /// <summary>
        /// Matched as a key of Chainloader.PluginInfos. The feature switches off if this does not
        /// match the other mod's id exactly.
        /// </summary>
        private const string SulfurTogetherId = "com.branedor.sulfur.together";

        internal static ISpellTransport Create()
        {
            if (!Chainloader.PluginInfos.ContainsKey(SulfurTogetherId))
            {
                Plugin.Log.LogInfo("SULFUR Together is not loaded; spells are single player. " +
                    "Nothing is sent and every cast is this machine's own.");
                // A null transport is what every caller reads as solo play.
                return null;
            }

            // A failure while the other mod's types load, or while the channel is registered,
            // surfaces here and leaves spells local instead of failing the plugin.
            try
            {
                return CreateSulfurTogether();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("SULFUR Together is loaded but its message channel could not be used, " +
                    "so spells stay local: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Kept in its own method so the JIT resolves the other mod's types here,
        /// where the mod is known to be loaded, and not in the caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static ISpellTransport CreateSulfurTogether()
        {
            return new SulfurTogetherTransport();
        }
    }

    /// <summary>
    /// The only type in this file that references SULFUR Together's API.
    /// </summary>
    internal sealed class SulfurTogetherTransport : ISpellTransport
    {
        /// <summary>
        /// Every player must use the same id; messages on any other channel never reach this
        /// handler.
        /// </summary>
        private const string ChannelId = "branedor.sulfur.unholy_rites.cast";
        private IDisposable _registration;

        internal SulfurTogetherTransport()
        {
            // Held until Dispose, which ends the registration.
            _registration = NetExternalChannel.Register(ChannelId, OnReceive);
            Plugin.Log.LogInfo("Spell casts will travel over SULFUR Together " +
                "(channel '" + ChannelId + "', API version 1).");
        }

        public event Action<string, byte[]> Received;

        public SpellSessionRole Role
        {
            get
            {
                switch (NetSessionInfo.Role)
                {
                case SessionRole.Host:   return SpellSessionRole.Host;
                case SessionRole.Client: return SpellSessionRole.Client;
                // Any other session role counts as Offline, so nothing is sent.
                default:                 return SpellSessionRole.Offline;
                }
            }
        }

        public bool FriendlyFireEnabled => NetSessionInfo.FriendlyFireEnabled;

        public int ResolvePlayerIndex(string peerId)
        {
            // -1 for an empty id or a peer not in the roster.
            if (string.IsNullOrEmpty(peerId))
                return -1;

            IReadOnlyList<ExternalPeer> peers = NetSessionInfo.Peers;
            for (int i = 0; i < peers.Count; i++)
                if (string.Equals(peers[i].PeerId, peerId, StringComparison.Ordinal))
                    return peers[i].PlayerIndex;

            return -1;
        }

        public IDisposable RegisterHostSpawnOwner(MonoBehaviour owner)
        {
            // The caller disposes.
            return NetExternalSpawns.RegisterHostAuthoritativeOwner(owner);
        }

        public bool IsSharedWorldItem(Component pickup)
        {
            return NetExternalWorldItems.IsShared(pickup);
        }

        public bool ConsumeSharedWorldItem(Component pickup)
        {
            return NetExternalWorldItems.Consume(pickup);
        }

        public int NameSpawnedUnit(Component unit)
        {
            return NetExternalSpawns.GetSpawnId(unit);
        }

        public Component ResolveNamedUnit(int name)
        {
            return NetExternalSpawns.ResolveSpawn(name);
        }

        public bool SendToHost(byte[] payload)
        {
            // Only a client sends to the host; anywhere else this returns false and sends nothing.
            if (Role != SpellSessionRole.Client)
                return false;

            return NetExternalChannel.Send(
                ChannelId,
                payload,
                ExternalDelivery.ReliableOrdered,
                ExternalTarget.ServerOnly);
        }

        public bool Broadcast(byte[] payload, string exceptPeerId = null)
        {
            if (Role != SpellSessionRole.Host)
                return false;

            // With no one to leave out, a single broadcast reaches everyone.
            if (string.IsNullOrEmpty(exceptPeerId))
            {
                return NetExternalChannel.Send(
                    ChannelId,
                    payload,
                    ExternalDelivery.ReliableOrdered,
                    ExternalTarget.BroadcastToAll);
            }

            // Send to each remote peer but the sender, so a cast is not played a
            // second time where it began.
            IReadOnlyList<ExternalPeer> peers = NetSessionInfo.Peers;
            bool any = false;
            for (int i = 0; i < peers.Count; i++)
            {
                ExternalPeer p = peers[i];
                // The local machine and the host are never sent copies. The host is the one
                // broadcasting.
                if (p.IsLocal || p.IsHost)
                    continue;
                if (string.Equals(p.PeerId, exceptPeerId, StringComparison.Ordinal))
                    continue;

                // True when at least one copy went out; false when the sender was the only remote
                // peer.
                any |= NetExternalChannel.Send(
                    ChannelId,
                    payload,
                    ExternalDelivery.ReliableOrdered,
                    ExternalTarget.Direct,
                    p.PeerId);
            }
            return any;
        }

        private void OnReceive(string senderPeerId, byte[] payload)
        {
            Received?.Invoke(senderPeerId, payload);
        }

        public void Dispose()
        {
            _registration?.Dispose();
            _registration = null;
            // Drops every handler, so a late message after disposal reaches no one.
            Received = null;
        }
    }
}
