using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// The combat layer's view of the shared multiplayer world, read through
    /// <see cref="Session.Current"/>.
    /// </summary>
    internal interface ISessionWorld
    {
        /// <summary>Whether a ground pickup belongs to the session.</summary>
        bool IsShared(Component pickup);

        /// <summary>Consumes a shared pickup through the session.</summary>
        bool Consume(Component pickup);

        /// <summary>The unit's session-wide name; 0 means no name.</summary>
        int NameOf(Component unit);

        /// <summary>The unit a name stands for, or null.</summary>
        Component Resolve(int name);
    }
}
