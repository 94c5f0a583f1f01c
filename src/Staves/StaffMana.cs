using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using UnholyRites.Spells.Casting;

namespace UnholyRites.Staves
{
    /// <summary>
    /// The mana pool of the staff in hand, kept where the staff is.
    ///
    /// A pool is drained by casting and refilled between casts, so it has to belong
    /// to the staff rather than to whatever happens to be casting from it: putting
    /// the staff down and picking another up would otherwise faucet an unbounded
    /// pool for as long as the player was willing to trade scrolls.
    ///
    /// The pools live for the session and are saved nowhere.
    /// </summary>
    internal static class StaffMana
    {
        /// <summary>
        /// Keyed by item reference, so each staff item has its own pool, which goes when the item
        /// is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<InventoryItem, ManaPool> Pools =
            new ConditionalWeakTable<InventoryItem, ManaPool>();

        /// <summary>
        /// The pool used when there is no staff item, so casting still works
        /// rather than failing.
        /// </summary>
        private static readonly ManaPool Bench =
            new ManaPool(StaffDefinitions.Bench.ManaCapacity, 150f);

        /// <summary>
        /// The pool belonging to this staff, brought up to moment. The capacity
        /// and rate are (re)configured against the staff here too, because the
        /// chambers — and, for a reskinned staff, even the kind — may have been
        /// arranged since it was first held.
        /// </summary>
        internal static ManaPool For(InventoryItem staff, float now)
        {
            // GetValue creates the pool only on first use of that item. After that the same pool
            // is returned.
            ManaPool pool = staff != null
                ? Pools.GetValue(staff, delegate { return NewPool(staff); })
                : Bench;

            if (staff != null)
            {
                // The pool is caught up to now before it is reconfigured, so the elapsed time is
                // applied before the new capacity and rate take over.
                pool.CatchUp(now);
                pool.Configure(StaffDefinitions.Of(staff).ManaCapacity,
                               ManaChambers.RateOf(ManaChambers.Of(staff)));
            }
            else
            {
                // The bench pool is never reconfigured. It keeps Ember's 1200 capacity and the
                // rate of 150 it was built with.
                pool.CatchUp(now);
            }
            return pool;
        }

        /// <summary>
        /// Casting through a Resting chamber keeps the chamber resting: putting
        /// away the staff between casts would otherwise never empty it.
        /// </summary>
        internal static void MarkActive(InventoryItem staff, float now)
        {
            // Only a Resting chamber is held. A null staff or any other chamber does nothing.
            if (staff == null || ManaChambers.Of(staff) != ChamberKind.Resting) return;
            // Each cast pushes the hush to 2.5 s past now, so casting more often than that keeps
            // it going.
            For(staff, now).Hush(now + ManaChambers.RestingDelay);
        }

        private static ManaPool NewPool(InventoryItem staff)
        {
            return new ManaPool(StaffDefinitions.Of(staff).ManaCapacity,
                                ManaChambers.RateOf(ManaChambers.Of(staff)));
        }
    }
}
