using PerfectRandom.Sulfur.Core;
using UnityEngine;
using UnholyRites.Content;

namespace UnholyRites.Staves
{
    /// <summary>
    /// One staff. A staff is a program reader that happens to be held: every one of
    /// them reads, steps and is edited through Scripting, and the differences are
    /// the same few numbers each time — what casting one costs, how long it must
    /// rest after it — plus, for a staff that is wielded as a model, what that
    /// model looks like.
    /// </summary>
    internal sealed class StaffDefinition
    {
        /// <summary>The inventory key this definition recognises it by.</summary>
        internal string ItemKey;

        /// <summary>
        /// The game item that is reskinned into the staff. All of the staff's
        /// behaviour — moveset, casting animation, how it is wielded — comes from
        /// this body.
        /// </summary>
        internal ItemId Body;

        /// <summary>First price in gold.</summary>
        internal int BasePrice;

        /// <summary>Rarity.</summary>
        internal ItemQuality Quality;

        /// <summary>
        /// Whether the curses and enchantment slots the body starts with are
        /// cleared, so the staff owns its own.
        /// </summary>
        internal bool ClearBodyAttributes;

        /// <summary>How far the staff's body sits from the hand.</summary>
        internal Vector3 ModelOffset;

        /// <summary>Tips the shaft forward, in degrees.</summary>
        internal float ModelTilt;

        /// <summary>
        /// How far down the shaft the hand sits, as a fraction of its length.
        /// </summary>
        internal float PoseAlong;

        /// <summary>Size of a staff's program.</summary>
        internal int Slots;

        /// <summary>
        /// How much mana the staff holds. What is not spent comes back between
        /// uses, at the rate the wielded chambers set.
        /// </summary>
        internal float ManaCapacity;

        /// <summary>
        /// Seconds before a staff casts again after it last ran.
        /// </summary>
        internal float Cooldown;

        /// <summary>
        /// How fast the player moves while casting, as a fraction of moving at a
        /// run.
        /// </summary>
        internal float ChantMoveFactor;

        /// <summary>
        /// The row the staff's program is locked to; null where it stands at rest.
        /// </summary>
        internal string LockedRow;

        /// <summary>
        /// Extra off-hand slots the staff adds; 0 where there are none.
        /// </summary>
        internal int HandSlots;

        /// <summary>Raise look (mouse) is disabled while wielded.</summary>
        internal bool NoAim;

        /// <summary>
        /// Parents the whole WieldableItem subtree to the named bone after the
        /// animator update, replacing the body's single-point hold.
        /// </summary>
        internal string MountBone;
    }
}
