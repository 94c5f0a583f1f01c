using System;
using UnityEngine;

namespace UnholyRites.Net
{
    /// <summary>
    /// The local machine's role in a multiplayer session. Anything that is neither host nor
    /// client is Offline.
    /// </summary>
    internal enum SpellSessionRole
    {
        Offline,
        Host,
        Client,
    }

    /// <summary>
    /// What a spell message says. Sent as one byte, so the values are the wire format: change them
    /// only with <see cref="SpellCastMessage.Version"/>. <see cref="Consume"/> stays the highest,
    /// because a decoder refuses any kind above it.
    /// </summary>
    internal enum SpellMessageKind : byte
    {
        Cast,
        WindupBegin,
        WindupCancel,
        BeamBegin,
        BeamAim,
        BeamEnd,
        Offering,
        Kill,
        Endowment,
        Consume,
    }

    /// <summary>
    /// The one seam between the spell network and the multiplayer session. A null transport means
    /// solo play.
    /// </summary>
    internal interface ISpellTransport : IDisposable
    {
        /// <summary>A payload from a peer: the sender's peer id, then the bytes.</summary>
        event Action<string, byte[]> Received;

        SpellSessionRole Role { get; }
        bool FriendlyFireEnabled { get; }

        /// <summary>The peer's roster index, or -1.</summary>
        int ResolvePlayerIndex(string peerId);

        /// <summary>The caller disposes the registration.</summary>
        IDisposable RegisterHostSpawnOwner(MonoBehaviour owner);

        bool IsSharedWorldItem(Component pickup);
        bool ConsumeSharedWorldItem(Component pickup);

        /// <summary>The unit's session-wide name; 0 or less for none.</summary>
        int NameSpawnedUnit(Component unit);

        /// <summary>The unit a name stands for, or null.</summary>
        Component ResolveNamedUnit(int name);

        bool SendToHost(byte[] payload);
        bool Broadcast(byte[] payload, string exceptPeerId = null);
    }
}
