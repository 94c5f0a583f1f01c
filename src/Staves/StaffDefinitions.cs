using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;
using UnholyRites.Content;

namespace UnholyRites.Staves
{
    /// <summary>The roster of staves, and the one they all start from.</summary>
    internal static class StaffDefinitions
    {
        /// <summary>
        /// The staff that was built first, and the one the resources without a
        /// model of their own still read by.
        /// </summary>
        internal static StaffDefinition Bench { get { return Ember; } }

        /// <summary>The first staff, on Flicker Zip's body.</summary>
        internal static readonly StaffDefinition Ember = new StaffDefinition
        {
            ItemKey       = SpellContent.Ns + ":staff",
            Body          = ItemIds.Weapon_FlickerZip,
            BasePrice     = 2000,
            Quality       = ItemQuality.Special,
            Slots         = 5,
            ManaCapacity  = 1200f,
            Cooldown      = 0.35f,
            ChantMoveFactor = 0.45f,
        };

        /// <summary>
        /// The second staff, on the Longboy's body, carried long. Its body's
        /// curse and modifiers are cleared.
        /// </summary>
        internal static readonly StaffDefinition LongStaff = new StaffDefinition
        {
            ItemKey            = SpellContent.Ns + ":longstaff",
            Body               = ItemIds.Weapon_Longboy,
            BasePrice          = 3000,
            Quality            = ItemQuality.Magic,
            ClearBodyAttributes = true,
            ModelOffset        = new Vector3(0f, 0f, -0.15f),
            ModelTilt          = 14f,
            Slots              = 8,
            ManaCapacity       = 1800f,
            Cooldown           = 1f,
            ChantMoveFactor    = 1f,
        };

        /// <summary>The third staff, on the Gravekeeper's body.</summary>
        internal static readonly StaffDefinition Gravekeeper = new StaffDefinition
        {
            ItemKey             = SpellContent.Ns + ":gravekeeper",
            Body                = ItemIds.Weapon_Gravekeeper,
            BasePrice           = 3000,
            Quality             = ItemQuality.Magic,
            ClearBodyAttributes = true,
            Slots               = 5,
            ManaCapacity        = 1500f,
            Cooldown            = 0.6f,
            ChantMoveFactor     = 0.45f,
            LockedRow           = "raise",
        };

        /// <summary>
        /// The fourth staff, on the Star and Witness' body: one program between
        /// two hands, with extra hand slots, no aiming, and mounted on a grip bone.
        /// </summary>
        internal static readonly StaffDefinition Twin = new StaffDefinition
        {
            ItemKey             = SpellContent.Ns + ":twinstaff",
            Body                = ItemIds.Weapon_StarAndWitness,
            BasePrice           = 3000,
            Quality             = ItemQuality.Magic,
            ClearBodyAttributes = true,
            Slots               = 8,
            HandSlots           = 4,
            NoAim               = true,
            MountBone           = "SGripBone",
            PoseAlong           = 0.2f,
            ManaCapacity        = 1500f,
            Cooldown            = 0.5f,
            ChantMoveFactor     = 0.45f,
        };

        /// <summary>Every staff, in the order their sources were written.</summary>
        internal static readonly StaffDefinition[] All = { Ember, LongStaff, Gravekeeper, Twin };

        /// <summary>The definition an item is recognised by, or null.</summary>
        internal static StaffDefinition Find(ItemDefinition definition)
        {
            // A definition that yields no key is answered with null without searching.
            string key = SpellContent.ItemKeyOf(definition);
            return key == null ? null : FindByKey(key);
        }

        /// <summary>
        /// The definition under an item key, or null. The wielded model needs
        /// this — its holder knows only the key.
        /// </summary>
        internal static StaffDefinition FindByKey(string key)
        {
            // A linear scan in roster order. The first match wins, so each ItemKey in All must be
            // distinct.
            for (int i = 0; i < All.Length; i++)
            {
                if (All[i].ItemKey == key) return All[i];
            }
            return null;
        }

        /// <summary>
        /// The definition a staff item is, or the bench when it is none of the
        /// roster's.
        /// </summary>
        internal static StaffDefinition Of(InventoryItem staff)
        {
            // Of never returns null. A null item, or an item that is none of the roster's, falls
            // back to the bench.
            StaffDefinition staffDefinition =
                staff != null ? Find(staff.itemDefinition) : null;
            // The bench is Ember. An unrecognised staff therefore reads as 5 slots, 1200 mana, a
            // 0.35 s cooldown and a 0.45 move factor.
            return staffDefinition ?? Bench;
        }
    }
}
