// Stand-in for the content library plug-in: loot-table and vendor entries for declared items.
using System;
using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>
    /// Where declared items drop and who sells them. Entries name items by key; at the seal the
    /// built items go into the game's loot tables and vendors' stock tables. A gate is asked at
    /// every draw and every restock, so it follows the active save: while it is closed the entry
    /// is left out.
    /// </summary>
    public static class ContentLoot
    {
        private sealed class Entry
        {
            internal string ItemKey;
            internal LootTableKind Table;
            internal string VendorId;
            internal int Weight;
            internal bool AlwaysStocked;
            internal Func<bool> Gate;
        }

        /// <summary>The game's table name of each kind, by the kind's value; Global has none.</summary>
        private static readonly string[] TableNames =
        {
            null, "Act_01_Sewers", "Act_01_Dungeon", "Act_01_Caves", "Act_01_Castle", "Act_01_Shanty",
            "Act_02_Forest", "Act_02_Fortress", "Act_03_Desert",
        };

        private static readonly List<Entry> Loot = new List<Entry>();
        private static readonly List<Entry> Shops = new List<Entry>();

        /// <summary>The gated items placed in each game table and vendor, by that table or vendor.</summary>
        private static readonly Dictionary<object, List<(ItemDefinition Item, Func<bool> Gate)>> Placed
            = new Dictionary<object, List<(ItemDefinition, Func<bool>)>>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Adds a declared item to a loot table with a draw weight. Global is every table in which
        /// the game's own scrolls drop.
        /// </summary>
        public static bool AddToLoot(string itemKey, LootTableKind table, int weight, Func<bool> gate)
        {
            if (!Accepts(itemKey, weight > 0, "a loot entry needs a weight above 0"))
            {
                return false;
            }
            Loot.Add(new Entry { ItemKey = itemKey, Table = table, Weight = weight, Gate = gate });
            return true;
        }

        /// <summary>
        /// Adds a declared item to a vendor's stock (the vendor named by the game's unit id): always
        /// in stock, or stocked now and then by weight. A null gate means ungated.
        /// </summary>
        public static bool AddToShop(string itemKey, string vendorId, int weight, bool alwaysStocked, Func<bool> gate)
        {
            if (!Accepts(itemKey, !string.IsNullOrEmpty(vendorId) && (alwaysStocked || weight > 0),
                    "a shop entry needs a vendor and, unless always stocked, a weight above 0"))
            {
                return false;
            }
            Shops.Add(new Entry { ItemKey = itemKey, VendorId = vendorId, Weight = weight, AlwaysStocked = alwaysStocked, Gate = gate });
            return true;
        }

        /// <summary>
        /// Puts the built items into the game's loot tables and vendors present now; each table
        /// and vendor gets them once.
        /// </summary>
        internal static void Place()
        {
            LootManager loot = StaticInstance<LootManager>.Instance;
            foreach (Entry entry in loot != null ? Loot : new List<Entry>())
            {
                if (!ContentManifest.TryGetItem(entry.ItemKey, out ItemDefinition item))
                {
                    continue;
                }
                foreach (KeyValuePair<string, List<LootEntry>> table in loot.lootTables)
                {
                    bool inTable = entry.Table == LootTableKind.Global
                        ? table.Value.Exists(e => e.lootItem != null && e.lootItem.enchantment != null
                                                  && !ContentManifest.TryGetKey(e.lootItem.id, out _))
                        : table.Key == TableNames[(int)entry.Table];
                    if (inTable && Record(table.Value, item, entry.Gate))
                    {
                        table.Value.Add(new LootEntry { lootItem = item, lootWeight = entry.Weight });
                    }
                }
            }

            TradeManager trade = StaticInstance<TradeManager>.Instance;
            foreach (Entry entry in trade != null ? Shops : new List<Entry>())
            {
                Vendor vendor = trade.Find(entry.VendorId);
                if (vendor == null)
                {
                    ContentLog.Warning($"No vendor '{entry.VendorId}' to stock '{entry.ItemKey}'.");
                }
                else if (ContentManifest.TryGetItem(entry.ItemKey, out ItemDefinition item) && Record(vendor, item, entry.Gate))
                {
                    vendor.stockTable.Add(new StockEntry { item = item, weight = entry.Weight, alwaysInStock = entry.AlwaysStocked });
                }
            }
        }

        /// <summary>Notes the item's gate for the table; false when the item is in it already.</summary>
        private static bool Record(object table, ItemDefinition item, Func<bool> gate)
        {
            if (!Placed.TryGetValue(table, out var gates))
            {
                gates = new List<(ItemDefinition, Func<bool>)>();
                Placed[table] = gates;
            }
            if (gates.Exists(g => ReferenceEquals(g.Item, item)))
            {
                return false;
            }
            gates.Add((item, gate));
            return true;
        }

        /// <summary>
        /// The entries of a table or vendor the library placed items in, less those whose gate is
        /// closed now (or throws); each gate is asked once. Any other table is given back as it is.
        /// </summary>
        internal static List<T> Open<T>(object table, List<T> entries, Func<T, ItemDefinition> itemOf)
        {
            if (entries == null || !Placed.TryGetValue(table, out var gates))
            {
                return entries;
            }
            return entries.FindAll(e =>
            {
                ItemDefinition item = itemOf(e);
                Func<bool> gate = gates.Find(g => ReferenceEquals(g.Item, item)).Gate;
                try
                {
                    return gate == null || gate();
                }
                catch (Exception ex)
                {
                    ContentLog.Error($"The gate of '{item.name}' threw: {ex.Message}");
                    return false;
                }
            });
        }

        private static bool Accepts(string itemKey, bool valid, string rule)
        {
            string refusal = ContentManifest.IsFaulted ? "the library has faulted"
                : ContentManifest.IsSealed ? "the manifest is already sealed"
                : !ContentRegistry.IsItemDeclared(itemKey) ? "no item with that key was declared"
                : !valid ? rule
                : null;
            if (refusal != null)
            {
                ContentLog.Warning($"Loot or shop entry for '{itemKey}' refused: {refusal}.");
            }
            return refusal == null;
        }
    }

    /// <summary>A draw from one of the game's loot tables leaves out the library's entries whose gate is closed.</summary>
    [HarmonyPatch(typeof(LootManager), nameof(LootManager.SpawnLootFrom))]
    internal static class LootDrawPatch
    {
        private static void Prefix(ref List<LootEntry> lootTable)
        {
            lootTable = ContentLoot.Open(lootTable, lootTable, e => e.lootItem);
        }
    }

    /// <summary>A restock leaves out the library's entries whose gate is closed, for that restock only.</summary>
    [HarmonyPatch(typeof(Vendor), nameof(Vendor.Restock))]
    internal static class VendorRestockPatch
    {
        private static void Prefix(Vendor __instance, out List<StockEntry> __state)
        {
            __state = __instance.stockTable;
            __instance.stockTable = ContentLoot.Open(__instance, __state, e => e.item);
        }

        private static void Postfix(Vendor __instance, List<StockEntry> __state)
        {
            __instance.stockTable = __state;
        }
    }
}
