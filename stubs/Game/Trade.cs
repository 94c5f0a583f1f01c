// Stand-in for the game's loot tables, vendors and crafting recipes: the stock data and the draws from it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    /// <summary>The game's loot tables, one per environment, as the asset loader reads them in.</summary>
    public static class LootTables
    {
        public static Dictionary<string, List<LootEntry>> Load()
        {
            return new Dictionary<string, List<LootEntry>>
            {
                ["Act_01_Sewers"] = Table(ItemIds.Item_Solution, 10f, ItemIds.Enchantment_Water, 3f),
                ["Act_01_Dungeon"] = Table(ItemIds.Item_Solution, 10f, ItemIds.Enchantment_Dark, 3f),
                ["Act_01_Caves"] = Table(ItemIds.Item_Solution, 10f, ItemIds.Enchantment_Earth, 3f),
                ["Act_01_Castle"] = Table(ItemIds.Item_Solution, 10f, ItemIds.Enchantment_Light, 3f),
                ["Act_01_Shanty"] = Table(ItemIds.Item_Solution, 10f, ItemIds.Item_SafetyVest, 2f),
                ["Act_02_Forest"] = Table(ItemIds.Item_Solution, 10f, ItemIds.Enchantment_Nature, 3f),
                ["Act_02_Fortress"] = Table(ItemIds.Item_Solution, 10f, ItemIds.Enchantment_Fire, 3f),
                ["Act_03_Desert"] = Table(ItemIds.Item_Solution, 10f, ItemIds.Enchantment_Electricity, 3f),
            };
        }

        private static List<LootEntry> Table(ItemId first, float firstWeight, ItemId second, float secondWeight)
        {
            var table = new List<LootEntry>();
            ItemDefinition a = AssetAccess.GetAsset(first), b = AssetAccess.GetAsset(second);
            if (a != null) table.Add(new LootEntry { lootItem = a, lootWeight = firstWeight });
            if (b != null) table.Add(new LootEntry { lootItem = b, lootWeight = secondWeight });
            return table;
        }
    }

    /// <summary>One line of a vendor's stock table.</summary>
    public struct StockEntry
    {
        public ItemDefinition item;
        public float weight;
        public bool alwaysInStock;
    }

    /// <summary>A trader: a stock table, and what is on the shelf since the last restock.</summary>
    public class Vendor
    {
        /// <summary>The trader's unit id, as named in the game's "UnitNames/" terms.</summary>
        public string vendorId;
        public List<StockEntry> stockTable = new List<StockEntry>();
        public List<ItemDefinition> inStock = new List<ItemDefinition>();
        /// <summary>How many entries beyond those always in stock are drawn at a restock.</summary>
        public int stockSlots = 3;

        /// <summary>Shelves every always-stocked item, then draws stockSlots other entries by weight, each once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Restock()
        {
            inStock.Clear();
            var pool = new List<StockEntry>();
            foreach (StockEntry entry in stockTable)
            {
                if (entry.item == null) continue;
                if (entry.alwaysInStock) inStock.Add(entry.item);
                else if (entry.weight > 0f) pool.Add(entry);
            }
            for (int n = 0; n < stockSlots && pool.Count > 0; n++)
            {
                float total = 0f;
                foreach (StockEntry entry in pool) total += entry.weight;
                float roll = Random.value * total;
                int pick = pool.Count - 1;
                for (int i = 0; i < pool.Count; i++)
                {
                    roll -= pool[i].weight;
                    if (roll <= 0f) { pick = i; break; }
                }
                inStock.Add(pool[pick].item);
                pool.RemoveAt(pick);
            }
        }
    }

    /// <summary>The game's two traders and their stock tables.</summary>
    public class TradeManager : StaticInstance<TradeManager>
    {
        public List<Vendor> vendors = new List<Vendor>
        {
            Stocked("FexShuen", (ItemIds.Weapon_ThrowingKnives, 0f, true), (ItemIds.Item_Solution, 10f, false),
                (ItemIds.Enchantment_Fire, 5f, false), (ItemIds.Attachment_PrimingBolt, 5f, false)),
            Stocked("BlondMagus", (ItemIds.Weapon_Bo, 0f, true), (ItemIds.Enchantment_Dark, 5f, false),
                (ItemIds.Item_SafetyVest, 5f, false), (ItemIds.Item_InstantDefibrilator, 2f, false)),
        };

        public Vendor Find(string vendorId)
        {
            return vendors.Find(v => v.vendorId == vendorId);
        }

        private static Vendor Stocked(string vendorId, params (ItemId id, float weight, bool always)[] entries)
        {
            var vendor = new Vendor { vendorId = vendorId };
            foreach (var (id, weight, always) in entries)
            {
                ItemDefinition item = AssetAccess.GetAsset(id);
                if (item != null) vendor.stockTable.Add(new StockEntry { item = item, weight = weight, alwaysInStock = always });
            }
            return vendor;
        }
    }

    /// <summary>Every crafting recipe: transmutations at the scholar, decoctions at the cooking station.</summary>
    public class RecipeDatabase
    {
        public List<RecipeData> recipes = new List<RecipeData>
        {
            new RecipeData
            {
                id = new RecipeId(1),
                type = RecipeData.Types.decoction,
                createsItem = ItemIds.Item_Solution,
                itemsNeeded = new List<IngredientDefinition> { new IngredientDefinition { item = ItemIds.Item_WoodenCross, quantity = 1 } },
            },
        };

        /// <summary>What the station of that kind lists: recipes known from the start or learned by the active save.</summary>
        public List<RecipeData> KnownAt(RecipeData.Types station)
        {
            return recipes.FindAll(r => r.type == station && (r.knownFromStart || r.IsLearned));
        }
    }
}
