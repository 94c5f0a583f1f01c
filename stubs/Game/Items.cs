// Stand-in for the game's items: definitions and the stock item assets, inventory items with their enchantments and attachments, equipment, recipes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using I2.Loc;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PerfectRandom.Sulfur.Core.Items
{
    public enum ItemType
    {
        None,
        Weapon,
        Spell,
    }

    public enum UseType
    {
        None,
        Consumable,
        KeyItem,
        AmmoReload,
        Unlocks,
    }

    public enum SlotType
    {
        None,
        Weapon,
        Enhancement,
        Chest,
    }

    public enum ItemAttributes
    {
        None,
        NoGun,
    }

    public enum InventorySlot
    {
        UNDEFINED1,
        UNDEFINED2,
        PASSIVE_1,
        PASSIVE_2,
        PASSIVE_3,
        PASSIVE_4,
        Chest,
        Gadget0,
        Gadget1,
        Gadget2,
    }

    public enum ItemFilterType
    {
        None,
        Oil,
        Weapon,
    }

    public struct ItemAttributeContainer
    {
        public ItemAttributes attribute;
        public float value;
    }

    public struct WorldResourceModifierContainer
    {
        public WorldResources resource;
        public int amount;
    }

    public class ModifierContainer
    {
    }

    public class ItemModifierContainer
    {
    }

    public class ApplyStatusContainer
    {
    }

    public class BuffDefinition
    {
    }

    public class ItemConsumeContainer
    {
    }

    [Serializable]
    public struct RecipeId : IEquatable<RecipeId>
    {
        public int value;

        public RecipeId(int value)
        {
            this.value = value;
        }

        public bool Equals(RecipeId other) => value == other.value;
    }

    public struct IngredientDefinition
    {
        public ItemId item;
        public int quantity;
    }

    /// <summary>A crafting recipe: transmutation or decoction.</summary>
    public class RecipeData
    {
        public enum Types
        {
            transmutation,
            decoction,
        }

        public RecipeId id;
        public Types type;
        /// <summary>Listed at its station from the start; otherwise only once the save has learned it.</summary>
        public bool knownFromStart;
        public ItemId createsItem;
        public int quantityCreated = 1;
        public bool canBeCrafted = true;
        public List<IngredientDefinition> itemsNeeded = new List<IngredientDefinition>();

        /// <summary>Whether the active save has learned it.</summary>
        public bool IsLearned
        {
            get
            {
                SulfurSaveState save = SulfurSaveState.active;
                return save != null && save.LEARNED_RECIPES != null && save.LEARNED_RECIPES.Contains(id);
            }
        }
    }

    public class EnchantmentDefinition : ScriptableObject
    {
        public string enchantmentName;
        public Color textColor = Color.white;
        public bool CostsDurability;
        public bool IsElemental;
        public List<ItemModifierContainer> modifiersApplied = new List<ItemModifierContainer>();

        /// <summary>The name in the current language: the I2 term "EnchantmentDefinitions/&lt;asset name&gt;", else the set name.</summary>
        public string LocalizedName
        {
            get { return LocalizationManager.GetTermTranslation("EnchantmentDefinitions/" + name) ?? enchantmentName; }
        }
    }

    public class ItemDefinition : ScriptableObject
    {
        public ItemId id;
        public string displayName;
        public string description;
        public string flavor;
        public bool hasCustomDescription;
        public Sprite artwork;
        public GameObject prefab;
        public ItemType ItemType;
        public UseType useType;
        public SlotType slotType;
        public ItemQuality itemQuality;
        public int basePrice;
        public float maxDurability;
        public Vector2Int inventorySize = new Vector2Int(1, 1);
        public bool deprecated;
        public bool includedInEarlyAccess = true;
        public bool showCrosshair;
        public bool purgeQuestsWithThisItem;
        public bool unlocksCheckpointWhenBroughtToChurch;
        public CaliberTypes modifiesCaliber;

        /// <summary>What this item inscribes when used on another item, if it is an enchanting item.</summary>
        public EnchantmentDefinition enchantment;
        /// <summary>How many enchantments an item of this kind holds.</summary>
        public int maxEnchantments = 1;

        public List<RecipeId> recipesTaughtOnConsume = new List<RecipeId>();
        public List<ModifierContainer> modifiersOnEquipNew = new List<ModifierContainer>();
        public List<ModifierContainer> modifiersOnInventoryNew = new List<ModifierContainer>();
        public List<ItemModifierContainer> modifiersOnAttachToItem = new List<ItemModifierContainer>();
        public List<EntityAttributes> removeStatusOnConsume = new List<EntityAttributes>();
        public List<ApplyStatusContainer> addStatusOnConsume = new List<ApplyStatusContainer>();
        public List<BuffDefinition> buffsOnConsume = new List<BuffDefinition>();
        public List<ItemConsumeContainer> valueChangeOnItemConsume = new List<ItemConsumeContainer>();
        public List<WorldResourceModifierContainer> resourceOnConsume = new List<WorldResourceModifierContainer>();
        public List<ItemAttributeContainer> baseAttributes = new List<ItemAttributeContainer>();

        /// <summary>The name in the current language: the I2 term "Items/&lt;asset name&gt;", else the display name.</summary>
        public string LocalizedDisplayName
        {
            get { return LocalizationManager.GetTermTranslation("Items/" + name) ?? displayName; }
        }

        /// <summary>The description in the current language: the term "Items/&lt;asset name&gt;_Description", else the set one.</summary>
        public string LocalizedDescription
        {
            get { return LocalizationManager.GetTermTranslation("Items/" + name + "_Description") ?? description; }
        }

        /// <summary>The flavour line in the current language: the term "Items/&lt;asset name&gt;_Flavor", else the set one.</summary>
        public string LocalizedFlavor
        {
            get { return LocalizationManager.GetTermTranslation("Items/" + name + "_Flavor") ?? flavor; }
        }
    }

    public class WeaponSO : ItemDefinition
    {
        public CaliberTypes caliber = CaliberTypes.Default;
        public ProjectileTypes projectileType;
        public float overrideDamage;
        public bool hideRpm;
        public int magazineSize = 10;
        public float spread;
        public float roundsPerMinute = 600f;
        public AmmoCounter ammoCounterPrefab;
        public bool interuptSprintOnTriggerPull;
        public bool usableByPlayer = true;
        public bool TypeIsEnchantable { get; set; } = true;
    }

    public class InventoryData
    {
        public int quantity = 1;
        public ItemId[] attachmentIds = new ItemId[0];
        public ItemId[] enchantmentIds = new ItemId[0];
    }

    /// <summary>An item in the player's hands or bags, with what has been fitted to it.</summary>
    public class InventoryItem
    {
        public ItemDefinition itemDefinition;
        public int quantity = 1;
        public float durability;
        public List<EnchantmentDefinition> enchantments = new List<EnchantmentDefinition>();
        public List<ItemDefinition> attachments = new List<ItemDefinition>();
        public List<ItemDefinition> compatibleAttachments = new List<ItemDefinition>();

        public InventoryItem(ItemDefinition itemDefinition)
        {
            this.itemDefinition = itemDefinition;
            durability = itemDefinition != null ? itemDefinition.maxDurability : 0f;
            // A new item learns which attachments fit it: the insurance fits every gun; the stock kinds name no other.
            var fits = new List<ItemDefinition>();
            if (itemDefinition is WeaponSO) fits.Add(AssetAccess.GetAsset(ItemIds.Attachment_Insurance));
            SetCompatibleAttachments(fits);
        }

        /// <summary>Uses one up; the recipes the item teaches are learned by the active save.</summary>
        public void Consume()
        {
            SulfurSaveState save = SulfurSaveState.active;
            if (save != null && itemDefinition != null)
            {
                foreach (RecipeId recipe in itemDefinition.recipesTaughtOnConsume)
                {
                    if (!save.LEARNED_RECIPES.Contains(recipe)) save.LEARNED_RECIPES.Add(recipe);
                }
            }
            quantity--;
        }

        public bool IsBroken => itemDefinition != null && itemDefinition.maxDurability > 0f && durability <= 0f;

        /// <summary>The definition's price plus that of every fitted attachment.</summary>
        public int PriceBase
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                int price = itemDefinition != null ? itemDefinition.basePrice : 0;
                for (int i = 0; i < attachments.Count; i++)
                {
                    if (attachments[i] != null) price += attachments[i].basePrice;
                }
                return price;
            }
        }

        /// <summary>Inscribes what the enchanting item carries.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddEnchantment(ItemDefinition enchantmentItem, bool fromSave)
        {
            if (enchantmentItem == null || enchantmentItem.enchantment == null) return;
            enchantments.Add(enchantmentItem.enchantment);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearAllEnchantments()
        {
            enchantments.Clear();
        }

        /// <summary>Restores the enchantments a save recorded, by their items' ids.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupEnchantmentsFromData(InventoryData data)
        {
            enchantments.Clear();
            if (data == null || data.enchantmentIds == null) return;
            for (int i = 0; i < data.enchantmentIds.Length; i++)
            {
                ItemDefinition item = AssetAccess.GetAsset(data.enchantmentIds[i]);
                if (item != null && item.enchantment != null) enchantments.Add(item.enchantment);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int EmptyEnchantmentSlots()
        {
            int max = itemDefinition != null ? itemDefinition.maxEnchantments : 0;
            int free = max - enchantments.Count;
            return free > 0 ? free : 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsEnchantmentCompatible(EnchantmentDefinition enchantment)
        {
            return enchantment != null && itemDefinition is WeaponSO weapon && weapon.TypeIsEnchantable
                && EmptyEnchantmentSlots() > 0 && !enchantments.Contains(enchantment);
        }

        /// <summary>Any gun takes a calibre mod.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanRecieveCaliberMod()
        {
            return itemDefinition is WeaponSO;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCompatibleAttachments(List<ItemDefinition> attachmentsList)
        {
            compatibleAttachments = attachmentsList ?? new List<ItemDefinition>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAttachmentCompatible(ItemDefinition attachmentItem)
        {
            return attachmentItem != null && compatibleAttachments.Contains(attachmentItem)
                && !attachments.Contains(attachmentItem);
        }

        /// <summary>Used up by something other than the player: one fewer, and gone from the equipment at none.</summary>
        public void GetConsumedByExternalFactor(GameObject consumer)
        {
            quantity--;
            if (quantity > 0) return;
            GameManager game = StaticInstance<GameManager>.Instance;
            EquipmentManager equipment = game != null ? game.EquipmentManager : null;
            if (equipment == null) return;
            foreach (KeyValuePair<InventorySlot, InventoryItem> pair in new List<KeyValuePair<InventorySlot, InventoryItem>>(equipment.EquippedItems))
            {
                if (pair.Value == this) equipment.EquippedItems.Remove(pair.Key);
            }
        }
    }

    /// <summary>The player's worn and held items.</summary>
    public class EquipmentManager : MonoBehaviour
    {
        public Dictionary<InventorySlot, InventoryItem> EquippedItems { get; set; } = new Dictionary<InventorySlot, InventoryItem>();
        public Holdable CurrentHoldable { get; set; }
        public Weapon lastEquippedWeapon;
        public InventorySlot weaponCurrentSlot;
        public InputAction altFireAction;
        public bool shootingPrevented;
        public ExtendedAdvancedWalkerController controller;
        public bool isAiming;
        /// <summary>Stand-in only: the attack button the game's update reads.</summary>
        public InputAction fireAction;

        /// <summary>The game's update: the attack button presses or releases the held item's trigger; the aim button is read.</summary>
        private void Update()
        {
            bool firing = fireAction != null && fireAction.IsPressed() && !shootingPrevented;
            if (CurrentHoldable != null && CurrentHoldable.triggerHeld != firing) CurrentHoldable.SetTrigger(firing);
            HandleAimInput(false);
        }

        /// <summary>Reloads the weapon in hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reload()
        {
            if (CurrentHoldable is Weapon weapon) weapon.Reload();
        }

        /// <summary>Reads the aim button.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleAimInput(bool holdingMeleeAction)
        {
            isAiming = altFireAction != null && altFireAction.IsPressed() && !holdingMeleeAction && !shootingPrevented;
        }
    }

    /// <summary>One row of an item description.</summary>
    public class ItemDescriptionText : MonoBehaviour
    {
        public TextMeshProUGUI textComp;
    }

    /// <summary>A grid that takes one item per slot, of the kind its filter names.</summary>
    public class SingleItemPerSlotGrid : MonoBehaviour
    {
        public ItemFilterType filterType;
        public List<InventoryItem> items = new List<InventoryItem>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PassesFilter(InventoryItem item)
        {
            if (item == null || item.itemDefinition == null) return false;
            switch (filterType)
            {
                case ItemFilterType.Oil: return item.itemDefinition.enchantment != null;
                case ItemFilterType.Weapon: return item.itemDefinition is WeaponSO;
                default: return true;
            }
        }
    }

    /// <summary>An item lying in the world.</summary>
    public class Pickup : MonoBehaviour
    {
        public Rigidbody body;
        public ItemDefinition ItemSO;
        public InventoryData inventoryData;
        public GameObject spawnedIn;
    }

    /// <summary>
    /// The game's own item assets as the asset loader reads them in: every item named in code, a
    /// passive enhancement, a calibre mod, a box of ammunition, and each enchanting scroll with the enchantment it inscribes.
    /// </summary>
    public static class ItemAssets
    {
        public static List<ItemDefinition> Load()
        {
            var items = new List<ItemDefinition>
            {
                Item<ItemDefinition>(ItemIds.Attachment_Insurance, "Attachment_Insurance", i => i.modifiersOnAttachToItem.Add(new ItemModifierContainer())),
                Item<ItemDefinition>(ItemIds.Attachment_PrimingBolt, "Attachment_PrimingBolt", i => i.modifiersOnAttachToItem.Add(new ItemModifierContainer())),
                Weapon(ItemIds.Weapon_FlickerZip, "Weapon_FlickerZip", 12),
                Weapon(ItemIds.Weapon_Longboy, "Weapon_Longboy", 30),
                Weapon(ItemIds.Weapon_Gravekeeper, "Weapon_Gravekeeper", 6),
                Weapon(ItemIds.Weapon_StarAndWitness, "Weapon_StarAndWitness", 8),
                Weapon(ItemIds.Weapon_Bo, "Weapon_Bo", 0),
                Weapon(ItemIds.Weapon_ThrowingKnives, "Weapon_ThrowingKnives", 0),
                Weapon(ItemIds.Weapon_MolotovCocktail, "Weapon_MolotovCocktail", 0),
                Item<ItemDefinition>(ItemIds.Item_Solution, "Item_Solution", i => i.useType = UseType.Consumable),
                Item<ItemDefinition>(ItemIds.Item_WoodenCross, "Item_WoodenCross", i => i.useType = UseType.KeyItem),
                Item<ItemDefinition>(ItemIds.Item_SafetyVest, "Item_SafetyVest", i =>
                {
                    i.slotType = SlotType.Chest;
                    i.maxDurability = 100f;
                    i.modifiersOnEquipNew.Add(new ModifierContainer());
                }),
                Item<ItemDefinition>(ItemIds.Item_InstantDefibrilator, "Item_InstantDefibrilator", i => i.buffsOnConsume.Add(new BuffDefinition())),
                Item<ItemDefinition>(ItemIds.Manual_Recipe_Bread_1, "Manual_Recipe_Bread_1", i =>
                {
                    i.useType = UseType.Unlocks;
                    i.recipesTaughtOnConsume.Add(new RecipeId(1));
                }),
                Item<ItemDefinition>(new ItemId(40), "Enhancement_LuckyCoin", i =>
                {
                    i.slotType = SlotType.Enhancement;
                    i.modifiersOnInventoryNew.Add(new ModifierContainer());
                }),
                Item<ItemDefinition>(new ItemId(42), "CaliberMod_Default", i => i.modifiesCaliber = CaliberTypes.Default),
                Item<ItemDefinition>(new ItemId(41), "Ammo_Box", i =>
                {
                    i.useType = UseType.Consumable;
                    i.basePrice = 30;
                    i.resourceOnConsume.Add(new WorldResourceModifierContainer { resource = WorldResources.Ammunition, amount = 10 });
                }),
            };
            ItemId[] scrolls =
            {
                ItemIds.Enchantment_Electricity, ItemIds.Enchantment_Frost, ItemIds.Enchantment_Earth, ItemIds.Enchantment_Light,
                ItemIds.Enchantment_Dark, ItemIds.Enchantment_Water, ItemIds.Enchantment_Nature, ItemIds.Enchantment_Fire,
            };
            string[] elements = { "Electricity", "Frost", "Earth", "Light", "Dark", "Water", "Nature", "Fire" };
            for (int e = 0; e < scrolls.Length; e++)
            {
                EnchantmentDefinition enchantment = ScriptableObject.CreateInstance<EnchantmentDefinition>();
                enchantment.name = "Enchantment_" + elements[e];
                enchantment.enchantmentName = elements[e];
                enchantment.IsElemental = true;
                items.Add(Item<ItemDefinition>(scrolls[e], "Enchantment_" + elements[e], i =>
                {
                    i.useType = UseType.AmmoReload;
                    i.enchantment = enchantment;
                }));
            }
            return items;
        }

        private static T Item<T>(ItemId id, string name, Action<T> setup) where T : ItemDefinition
        {
            T item = ScriptableObject.CreateInstance<T>();
            item.name = name;
            item.id = id;
            item.displayName = name.Substring(name.IndexOf('_') + 1);
            item.description = item.displayName + ".";
            item.basePrice = 100;
            var texture = new Texture2D(1, 1);
            texture.name = name;
            item.artwork = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            setup(item);
            return item;
        }

        /// <summary>A weapon with its hand prefab and, when it has a magazine, a round counter of that many shells.</summary>
        private static WeaponSO Weapon(ItemId id, string name, int rounds)
        {
            return Item<WeaponSO>(id, name, w =>
            {
                w.ItemType = ItemType.Weapon;
                w.slotType = SlotType.Weapon;
                w.magazineSize = rounds;
                var prefab = new GameObject(name);
                prefab.SetActive(false);
                prefab.AddComponent<Weapon>().weaponDefinition = w;
                Rig(prefab, w.artwork.texture);
                if (id == ItemIds.Weapon_Bo) prefab.AddComponent<Animator>().runtimeAnimatorController = BoMoves();
                w.prefab = prefab;
                if (rounds > 0)
                {
                    var counter = new GameObject(name + "_AmmoCounter", typeof(RectTransform));
                    counter.SetActive(false);
                    AmmoCounter readout = counter.AddComponent<AmmoCounter>();
                    readout.bullets = new UnityEngine.UI.Image[rounds];
                    for (int b = 0; b < rounds; b++)
                    {
                        var shell = new GameObject("Bullet", typeof(RectTransform));
                        shell.transform.SetParent(counter.transform, false);
                        readout.bullets[b] = shell.AddComponent<UnityEngine.UI.Image>();
                    }
                    var storage = new GameObject("Storage", typeof(RectTransform));
                    storage.transform.SetParent(counter.transform, false);
                    readout.storageText = storage.AddComponent<TMPro.TextMeshProUGUI>();
                    w.ammoCounterPrefab = readout;
                }
            });
        }

        /// <summary>
        /// The first-person rig of a weapon prefab: the arms' root bone with the arm bones, the weapon's own root bone,
        /// the arm and hand meshes, and the weapon's mesh bound to its root bone with a material showing its texture.
        /// The meshes are blank: their bounds only, the weapon's lying along its x axis.
        /// </summary>
        private static void Rig(GameObject prefab, Texture2D texture)
        {
            Transform arms = Child(prefab.transform, "RootBone");
            Transform weapon = Child(prefab.transform, "WeaponRootBone");
            var skin = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Arms" };
            foreach (string side in new[] { "L", "R" })
            {
                Transform forearm = Child(arms, "Forearm." + side);
                Transform palm = Child(forearm, "Palm." + side);
                Skin(prefab, "Arm." + side, skin, new Vector3(0.1f, 0.1f, 0.4f), forearm);
                Skin(prefab, "Hand." + side, skin, new Vector3(0.1f, 0.05f, 0.1f), palm);
            }
            var look = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = prefab.name };
            look.SetTexture("_BaseMap", texture);
            Skin(prefab, prefab.name + "_Mesh", look, new Vector3(1.6f, 0.05f, 0.05f), weapon);
        }

        private static Transform Child(Transform parent, string name)
        {
            var bone = new GameObject(name);
            bone.transform.SetParent(parent, false);
            return bone.transform;
        }

        /// <summary>A renderer of its own object under the prefab, bound to one bone.</summary>
        private static void Skin(GameObject prefab, string name, Material material, Vector3 size, Transform bone)
        {
            SkinnedMeshRenderer renderer = Child(prefab.transform, name).gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = new Mesh { name = name, vertices = new[] { size * -0.5f, size * 0.5f }, bindposes = new[] { Matrix4x4.identity } };
            renderer.sharedMaterial = material;
            renderer.bones = new[] { bone };
        }

        /// <summary>The Bo's animator controller: its two-handed clips.</summary>
        private static RuntimeAnimatorController BoMoves() => new RuntimeAnimatorController
        {
            name = "Bo",
            animationClips = new[]
            {
                Clip("Bo_aIdle2Handed", 2.5f), Clip("Bo_Equip2Handed", 0.5f), Clip("Bo_Thrust2Handed", 0.6f),
                Clip("Bo_Swing2Handed", 0.8f), Clip("Bo_Sprint2Handed", 0.7f),
            },
        };

        private static AnimationClip Clip(string name, float length) => new AnimationClip { name = name, length = length };
    }

    /// <summary>The ids of the game's own items that are named in code.</summary>
    public static class ItemIds
    {
        public static readonly ItemId Attachment_Insurance = new ItemId(1);
        public static readonly ItemId Attachment_PrimingBolt = new ItemId(2);
        public static readonly ItemId Weapon_FlickerZip = new ItemId(10);
        public static readonly ItemId Weapon_Longboy = new ItemId(11);
        public static readonly ItemId Weapon_Gravekeeper = new ItemId(12);
        public static readonly ItemId Weapon_StarAndWitness = new ItemId(13);
        public static readonly ItemId Weapon_Bo = new ItemId(14);
        public static readonly ItemId Weapon_ThrowingKnives = new ItemId(15);
        public static readonly ItemId Weapon_MolotovCocktail = new ItemId(16);
        public static readonly ItemId Enchantment_Electricity = new ItemId(20);
        public static readonly ItemId Enchantment_Frost = new ItemId(21);
        public static readonly ItemId Enchantment_Earth = new ItemId(22);
        public static readonly ItemId Enchantment_Light = new ItemId(23);
        public static readonly ItemId Enchantment_Dark = new ItemId(24);
        public static readonly ItemId Enchantment_Water = new ItemId(25);
        public static readonly ItemId Enchantment_Nature = new ItemId(26);
        public static readonly ItemId Enchantment_Fire = new ItemId(27);
        public static readonly ItemId Item_Solution = new ItemId(30);
        public static readonly ItemId Item_WoodenCross = new ItemId(31);
        public static readonly ItemId Item_SafetyVest = new ItemId(32);
        public static readonly ItemId Item_InstantDefibrilator = new ItemId(33);
        public static readonly ItemId Manual_Recipe_Bread_1 = new ItemId(34);
    }
}
