// Stand-in for the game's core services: singletons, the game manager, asset loading, the save and item ids.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using I2.Loc;
using PerfectRandom.Sulfur.Core.Effects;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using Sonity;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PerfectRandom.Sulfur.Core
{
    /// <summary>A scene singleton: the last instance created is the one reached.</summary>
    public abstract class StaticInstance<T> : MonoBehaviour where T : StaticInstance<T>
    {
        public static T Instance { get; set; }

        protected StaticInstance()
        {
            Instance = (T)this;
        }

        protected virtual void Awake()
        {
            Instance = (T)this;
        }
    }

    public enum GameState
    {
        Menu,
        Idle,
        Playing,
    }

    /// <summary>What the level graph was built into.</summary>
    public class GraphContext
    {
        public Transform unitRoot;
    }

    /// <summary>The generated input actions: only the on-foot movement is read.</summary>
    public class PlayerInputActions
    {
        public OnFootActions OnFoot = new OnFootActions();

        public class OnFootActions
        {
            public InputAction Movement = new InputAction("Movement");
        }
    }

    public class Player
    {
        public Unit playerUnit;
    }

    public class GameManager : StaticInstance<GameManager>
    {
        public enum PlayerLocks
        {
            Movement,
            UISubmit,
        }

        public int currentSeed;
        public int currentLevelIndex;
        public GameState gameState = GameState.Idle;
        public GraphContext graphContext;
        public LayerMask geometryLayer;

        public Unit PlayerUnit { get; set; }
        public List<Player> Players { get; set; } = new List<Player>();
        public EquipmentManager EquipmentManager { get; set; }
        public PlayerInputActions InputActions { get; set; } = new PlayerInputActions();

        /// <summary>Locks held on the player's controls.</summary>
        public HashSet<PlayerLocks> locks = new HashSet<PlayerLocks>();

        public bool HasLock(PlayerLocks playerLock)
        {
            return locks.Contains(playerLock);
        }
    }

    public class AsyncAssetLoading : StaticInstance<AsyncAssetLoading>
    {
        public delegate void OnLanguageChange();

        /// <summary>The loaded asset arrays, each indexed by its enum, with the sounds each definition plays.</summary>
        public class AssetSets
        {
            public ProjectileEffectDefinition[] projectileEffects = Enum.GetNames(typeof(ProjectileEffect)).Select(n => Named<ProjectileEffectDefinition>(n, d =>
            {
                d.soundEventShot = Sound(n + "Shot");
                d.soundEventImpact = Sound(n + "Impact");
            })).ToArray();
            // Every status but UNSET, numbered or named, has a sound as it takes hold and one that loops while it lasts.
            public AttributeEffect[] attributeEffects = Enumerable.Range(0, (int)EntityAttributes.Count).Select(i => i == 0 ? null
                : Named<AttributeEffect>("Status" + (EntityAttributes)i, d =>
                {
                    d.activateEvent = Sound(d.name + "Activate");
                    d.loopEvent = Sound(d.name + "Loop", true);
                })).ToArray();
            public ExplosionDefinition[] explosionDefinitions = Enum.GetNames(typeof(ExplosionTypes))
                .Select(n => Named<ExplosionDefinition>(n, d => d.soundEventExplosion = Sound("Explosion" + n))).ToArray();
            public ProjectileDefinition[] projectileTypes = new ProjectileDefinition[0];
            public List<EntityAttribute> entityAttributes = ((EntityAttributes[])Enum.GetValues(typeof(EntityAttributes)))
                .Where(a => a != EntityAttributes.UNSET && a != EntityAttributes.Count)
                .Select(a => Named<EntityAttribute>(a.ToString(), d => d.id = a)).ToList();

            public AssetSets()
            {
                // Loaded with the effects, though no definition lists it: the dark bullet effect's loop.
                Sound("SFX_Bullet_Effect_Dark_Loop_SE", true);
            }

            internal static T Named<T>(string name, Action<T> fill) where T : ScriptableObject
            {
                T asset = ScriptableObject.CreateInstance<T>();
                asset.name = name;
                fill(asset);
                return asset;
            }

            internal static SoundEvent Sound(string name, bool loop = false) =>
                Named<SoundEvent>(name, s => { s.containsLoop = loop; s.maxLength = loop ? 2f : 1f; });
        }

        // The surfaces the game tells apart, each with its physic material at the same index.
        private static readonly string[] Surfaces = { "Default", "Stone", "Metal", "Wood" };

        public AssetSets assetSets = new AssetSets();
        public ItemDatabase itemDatabase = new ItemDatabase { items = ItemAssets.Load() };
        public RecipeDatabase recipeDatabase = new RecipeDatabase();
        public List<MaterialSetting> materialSettings = Surfaces.Select(n => AssetSets.Named<MaterialSetting>(n, m =>
        {
            m.soundImpactBullet = AssetSets.Sound(n + "BulletImpact");
            m.soundFootstepPlayer = AssetSets.Sound(n + "Footstep");
        })).ToList();
        public List<PhysicMaterial> physicMaterials = Surfaces.Select(n => new PhysicMaterial { name = n }).ToList();
        public int defaultPhysicMaterialIndex;

        public event OnLanguageChange onLanguageChange;

        /// <summary>
        /// Switches I2 to a language, a step at a time, and tells listeners once it is done.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator LoadLanguage(string language)
        {
            yield return null;
            for (int s = 0; s < LocalizationManager.Sources.Count; s++)
            {
                List<LanguageData> languages = LocalizationManager.Sources[s].mLanguages;
                for (int i = 0; languages != null && i < languages.Count; i++)
                {
                    if (languages[i] != null && (languages[i].Name == language || languages[i].Code == language))
                    {
                        LocalizationManager.CurrentLanguage = languages[i].Name;
                        LocalizationManager.CurrentLanguageCode = languages[i].Code;
                    }
                }
            }
            yield return null;
            LocalizationManager.LocalizeAll(true);
            onLanguageChange?.Invoke();
        }
    }

    /// <summary>Every item definition the game knows, in load order.</summary>
    public class ItemDatabase
    {
        public List<ItemDefinition> items = new List<ItemDefinition>();

        public List<ItemDefinition> GetRawList()
        {
            return items;
        }

        public ItemDefinition this[ItemId id]
        {
            get
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i] != null && items[i].id == id) return items[i];
                }
                return null;
            }
        }
    }

    public static class AssetAccess
    {
        public static ItemDefinition GetAsset(ItemId id)
        {
            AsyncAssetLoading loading = StaticInstance<AsyncAssetLoading>.Instance;
            return loading != null && loading.itemDatabase != null ? loading.itemDatabase[id] : null;
        }

        public static EntityAttribute GetAsset(EntityAttributes id)
        {
            AsyncAssetLoading loading = StaticInstance<AsyncAssetLoading>.Instance;
            if (loading == null || loading.assetSets == null) return null;
            List<EntityAttribute> all = loading.assetSets.entityAttributes;
            for (int i = 0; all != null && i < all.Count; i++)
            {
                if (all[i] != null && all[i].id == id) return all[i];
            }
            return null;
        }
    }

    [Serializable]
    public struct ItemId : IEquatable<ItemId>
    {
        public ushort value;

        public ItemId(ushort value)
        {
            this.value = value;
        }

        public static ItemId None => default;

        public bool IsValid => value != 0;

        public bool Equals(ItemId other) => value == other.value;
        public override bool Equals(object obj) => obj is ItemId other && Equals(other);
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString();

        public static bool operator ==(ItemId a, ItemId b) => a.value == b.value;
        public static bool operator !=(ItemId a, ItemId b) => a.value != b.value;
    }

    public enum ItemQuality
    {
        Simple,
        Magic,
        Elite,
        Epic,
        Legendary,
        Special,
    }

    /// <summary>The save in play: its flags and what it has recorded.</summary>
    public class SulfurSaveState
    {
        public static SulfurSaveState active;

        public bool CHEATS_ENABLED;
        public List<string> INFORMATION_DIALOGS_SHOWN = new List<string>();
        public Dictionary<string, bool> CHECKPOINTS_REACHED = new Dictionary<string, bool>();
        public List<RecipeId> LEARNED_RECIPES = new List<RecipeId>();

        /// <summary>Loads a save: it becomes the active one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load(SulfurSaveState save)
        {
            active = save;
        }
    }

    public struct LootEntry
    {
        public ItemDefinition lootItem;
        public float lootWeight;
    }

    /// <summary>Loot tables by name, and the pickups drawn from them.</summary>
    public class LootManager : StaticInstance<LootManager>
    {
        public Dictionary<string, List<LootEntry>> lootTables = LootTables.Load();
        public List<Pickup> spawnedPickups = new List<Pickup>();

        /// <summary>Draws one entry by weight and drops it as a pickup at the position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Pickup SpawnLootFrom(List<LootEntry> lootTable, Vector3 position, bool addForce, Room room)
        {
            if (lootTable == null || lootTable.Count == 0) return null;
            float total = 0f;
            for (int i = 0; i < lootTable.Count; i++) total += Mathf.Max(0f, lootTable[i].lootWeight);
            if (total <= 0f) return null;
            float roll = UnityEngine.Random.value * total;
            LootEntry chosen = lootTable[lootTable.Count - 1];
            for (int i = 0; i < lootTable.Count; i++)
            {
                roll -= Mathf.Max(0f, lootTable[i].lootWeight);
                if (roll <= 0f && lootTable[i].lootWeight > 0f) { chosen = lootTable[i]; break; }
            }
            if (chosen.lootItem == null) return null;

            GameObject go = new GameObject("Pickup_" + chosen.lootItem.name);
            go.transform.position = position;
            Pickup pickup = go.AddComponent<Pickup>();
            pickup.ItemSO = chosen.lootItem;
            pickup.inventoryData = new InventoryData { quantity = 1 };
            spawnedPickups.Add(pickup);
            return pickup;
        }
    }

    public class InteractionManager : StaticInstance<InteractionManager>
    {
        public List<Pickup> pickups = new List<Pickup>();

        public void RemovePickup(Pickup pickup)
        {
            pickups.Remove(pickup);
            if (pickup != null) UnityEngine.Object.Destroy(pickup.gameObject);
        }
    }

    /// <summary>Object pools by prefab.</summary>
    public class AutoPool : StaticInstance<AutoPool>
    {
        public enum Types
        {
            NONE,
            POOL,
        }

        /// <summary>Prefabs the pool serves.</summary>
        public List<GameObject> registeredPrefabs = new List<GameObject>();

        public bool TryGetInstance<T>(GameObject prefab, ref T instance) where T : Component
        {
            if (prefab == null || !registeredPrefabs.Contains(prefab)) return false;
            GameObject copy = UnityEngine.Object.Instantiate(prefab);
            AutoPooledObject pooled = copy.GetComponent<AutoPooledObject>() ?? copy.AddComponent<AutoPooledObject>();
            pooled.actuallyPooled = true;
            pooled.poolType = Types.POOL;
            instance = copy.GetComponent<T>();
            if (instance is BloodDecal decal) decal.poolReference = pooled;
            return instance != null;
        }

        public void ReleaseInstance(AutoPooledObject pooled)
        {
            if (pooled == null) return;
            pooled.gameObject.SetActive(false);
        }
    }

    public class AutoPooledObject : MonoBehaviour
    {
        public bool actuallyPooled;
        public AutoPool.Types poolType;
    }
}
