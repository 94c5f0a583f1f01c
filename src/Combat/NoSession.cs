/*
 * Default session world: nothing is shared or consumed, every unit is named 0, and no name
 * resolves to a component.
 */
using PerfectRandom.Sulfur.Core;
using UnityEngine;

namespace UnholyRites.Combat
{
    internal sealed class NoSession : ISessionWorld
    {
        internal static readonly ISessionWorld Instance = new NoSession();

        public bool IsShared(Component pickup) => false;
        public bool Consume(Component pickup) => false;
        public int NameOf(Component unit) => 0;
        /// <summary>
        /// A null here makes EndowedPuppets keep each endowment waiting until its ten-second
        /// deadline drops it.
        /// </summary>
        public Component Resolve(int name) => null;
    }
}
