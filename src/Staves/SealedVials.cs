using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using UnholyRites.Content;

namespace UnholyRites.Staves
{
    /// <summary>
    /// The vials a Longstaff burns for a charge, and how many a charge costs.
    ///
    /// A vial reads its spell out of the same row language a scroll does, so every
    /// modifier that works in the staff and in the scroll works in the vial, and
    /// the vials stay edited with the rest of the content rather than in a second
    /// table.
    /// </summary>
    internal static class SealedVials
    {
        /// <summary>
        /// Find returns the first entry whose key matches, so item keys here must be distinct. A
        /// later entry with a repeated key would never be found.
        /// </summary>
        internal static readonly Kind[] All =
        {
            new Kind
            {
                ItemKey = SpellContent.Ns + ":vial_sigil",
                Spell = "sigil",
                Program = new[] { "vial", "onhit", "sigil", "else", "sigil" },
            },
            new Kind
            {
                ItemKey = SpellContent.Ns + ":vial_venom",
                Spell = "venom",
                Program = new[] { "venom" },
            },
            new Kind
            {
                ItemKey = SpellContent.Ns + ":vial_frostbolt",
                Spell = "frostbolt",
                Program = new[] { "vial", "onhit", "frostbolt", "else", "frostbolt" },
            },
        };

        /// <summary>The inscribed charges one vial pays for.</summary>
        internal const int PerScroll = 2;

        internal sealed class Kind
        {
            internal string ItemKey;
            internal string Spell;
            internal string[] Program;
        }

        /// <summary>
        /// A linear scan over a short table. An unknown key returns null, and so does a null key,
        /// because every entry has a key.
        /// </summary>
        internal static Kind Find(string itemKey)
        {
            for (int i = 0; i < All.Length; i++)
            {
                if (All[i].ItemKey == itemKey) return All[i];
            }
            return null;
        }

        /// <summary>
        /// A vial the player has in hand and would actually burn. A vial resting
        /// in the grid does nothing, and saying it would cost a charge spends a
        /// resource the staff then keeps.
        /// </summary>
        internal static Kind Usable()
        {
            // A missing game manager or equipment manager yields no vial instead of an exception.
            GameManager game = StaticInstance<GameManager>.Instance;
            Dictionary<InventorySlot, InventoryItem> equipped =
                game != null && game.EquipmentManager != null
                    ? game.EquipmentManager.EquippedItems
                    : null;
            if (equipped == null) return null;

            // Slots are checked in GadgetSlots order and the first vial found wins. A vial in
            // Gadget0 is chosen over one in Gadget2.
            for (int i = 0; i < GadgetSlots.Length; i++)
            {
                InventoryItem item;
                // An empty slot may be absent from the dictionary or present with a null item, and
                // both are skipped.
                if (!equipped.TryGetValue(GadgetSlots[i], out item)) continue;
                if (item == null) continue;

                // Items that are not vials give no Kind and the scan moves on to the next slot.
                Kind kind = Find(SpellContent.ItemKeyOf(item.itemDefinition));
                if (kind != null) return kind;
            }
            return null;
        }

        /// <summary>The gadget slots a vial may be worn in.</summary>
        private static readonly InventorySlot[] GadgetSlots =
        {
            InventorySlot.Gadget0, InventorySlot.Gadget1, InventorySlot.Gadget2,
        };
    }
}
