// Stand-in for the content library plug-in: loot-table and vendor entries for declared items.
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Where declared items drop and who sells them. Entries name items by key and are resolved to
    /// the built items; a gate is asked at every draw, so it follows the active save. Shop entries are
    /// recorded only: the stand-in game has no vendors to stock.
    /// </summary>
    public static class ContentLoot
    {
        internal sealed class LootDeclaration
        {
            internal string ItemKey;
            internal LootTableKind Table;
            internal int Weight;
            internal Func<bool> Gate;
        }

        internal sealed class ShopEntry
        {
            internal string ItemKey;
            internal string VendorId;
            internal int Weight;
            internal bool AlwaysStocked;
            internal Func<bool> Gate;
        }

        internal static readonly List<LootDeclaration> Loot = new List<LootDeclaration>();
        internal static readonly List<ShopEntry> Shops = new List<ShopEntry>();

        /// <summary>Adds a declared item to a loot table with a draw weight.</summary>
        public static bool AddToLoot(string itemKey, LootTableKind table, int weight, Func<bool> gate)
        {
            if (!Accepts(itemKey, weight > 0, "a loot entry needs a weight above 0"))
            {
                return false;
            }
            Loot.Add(new LootDeclaration { ItemKey = itemKey, Table = table, Weight = weight, Gate = gate });
            return true;
        }

        /// <summary>
        /// Adds a declared item to a vendor's stock (the vendor named by the game's unit id): always
        /// stocked, or stocked now and then by weight. A null gate means ungated.
        /// </summary>
        public static bool AddToShop(string itemKey, string vendorId, int weight, bool alwaysStocked, Func<bool> gate)
        {
            if (!Accepts(itemKey, !string.IsNullOrEmpty(vendorId) && (alwaysStocked || weight > 0),
                    "a shop entry needs a vendor and, unless always stocked, a weight above 0"))
            {
                return false;
            }
            Shops.Add(new ShopEntry
            {
                ItemKey = itemKey, VendorId = vendorId, Weight = weight, AlwaysStocked = alwaysStocked, Gate = gate,
            });
            return true;
        }

        /// <summary>
        /// Stand-in only: what a draw from the table may give now, for the game's loot manager to
        /// draw from. Each gate is asked at this moment; unbuilt items are left out.
        /// </summary>
        public static List<LootEntry> EntriesFor(LootTableKind table)
        {
            var entries = new List<LootEntry>();
            foreach (LootDeclaration entry in Loot)
            {
                if (entry.Table == table && ContentManifest.TryGetItem(entry.ItemKey, out ItemDefinition item) && Open(entry.Gate))
                {
                    entries.Add(new LootEntry { lootItem = item, lootWeight = entry.Weight });
                }
            }
            return entries;
        }

        /// <summary>Whether the entry's gate lets it in now; a gate that throws keeps it out.</summary>
        internal static bool Open(Func<bool> gate)
        {
            if (gate == null)
            {
                return true;
            }
            try
            {
                return gate();
            }
            catch (Exception ex)
            {
                ContentLog.Error("A loot gate threw: " + ex.Message);
                return false;
            }
        }

        private static bool Accepts(string itemKey, bool valid, string rule)
        {
            string refusal = null;
            if (ContentManifest.IsFaulted)
            {
                refusal = "the library has faulted";
            }
            else if (!ContentRegistry.IsItemDeclared(itemKey))
            {
                refusal = "no item with that key was declared";
            }
            else if (!valid)
            {
                refusal = rule;
            }
            if (refusal == null)
            {
                return true;
            }
            ContentLog.Warning($"Loot or shop entry for '{itemKey}' refused: {refusal}.");
            return false;
        }
    }
}
