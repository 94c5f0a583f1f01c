using PerfectRandom.Sulfur.Core;
using UnholyRites.Combat;
using UnityEngine;

namespace UnholyRites.Net;

/// <summary>
///     Bridges the combat layer's shared-world contract to the session transport.
/// </summary>
/// <remarks>
///     Every method fails toward "not shared": without a transport a pickup is local, no unit has a name and no name
///     resolves to a unit.
/// </remarks>
internal sealed class SessionWorld : ISessionWorld
{
    private readonly ISpellTransport _transport;

    internal SessionWorld(ISpellTransport transport) => _transport = transport;

    public bool IsShared(Component pickup) => _transport != null && _transport.IsSharedWorldItem(pickup);

    public bool Consume(Component pickup) => _transport != null && _transport.ConsumeSharedWorldItem(pickup);

    /// <summary>
    /// Zero stands for no name here. Without a transport, Resolve returns null for every name.
    /// </summary>
    public int NameOf(Component unit) => _transport == null ? 0 : _transport.NameSpawnedUnit(unit);

    public Component Resolve(int name) => _transport == null ? null : _transport.ResolveNamedUnit(name);
}
