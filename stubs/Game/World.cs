// Stand-in for the game's world pieces: movement and camera, the developer spawn menu, fire, liquids and the sound bank.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using Sonity;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.Movement
{
    public class ExtendedAdvancedWalkerController : MonoBehaviour
    {
        public float movementSpeed = 6f;
        public float sprintMultiplier = 1.5f;
        public bool isSprinting;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMovementSpeed()
        {
            return isSprinting ? movementSpeed * sprintMultiplier : movementSpeed;
        }

        public void ToggleSprint(bool state)
        {
            isSprinting = state;
        }
    }

    public class ExtendedCameraController : MonoBehaviour
    {
        public float cameraSpeed = 1f;
        public float currentXAngle;
        public float currentYAngle;

        /// <summary>Turns the view by the inputs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RotateCamera(float newHorizontalInput, float newVerticalInput)
        {
            currentYAngle += newHorizontalInput * cameraSpeed;
            currentXAngle = Mathf.Clamp(currentXAngle + newVerticalInput * cameraSpeed, -89f, 89f);
        }
    }
}

namespace PerfectRandom.Sulfur.Core.DevTools
{
    public class DevToolsManager : MonoBehaviour
    {
        public Dictionary<string, Dictionary<ItemId, ItemDefinition>> itemListsByCategory
            = new Dictionary<string, Dictionary<ItemId, ItemDefinition>>();

        /// <summary>Sorts every item of the database under its type's heading.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PopulateSpawnMenuItems()
        {
            AsyncAssetLoading loading = StaticInstance<AsyncAssetLoading>.Instance;
            if (loading == null || loading.itemDatabase == null) return;
            List<ItemDefinition> all = loading.itemDatabase.GetRawList();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDefinition item = all[i];
                if (item == null) continue;
                string category = item.ItemType.ToString();
                if (!itemListsByCategory.TryGetValue(category, out Dictionary<ItemId, ItemDefinition> list))
                {
                    list = new Dictionary<ItemId, ItemDefinition>();
                    itemListsByCategory[category] = list;
                }
                list[item.id] = item;
            }
        }
    }
}

namespace PerfectRandom.Sulfur.Core.World
{
    /// <summary>A fire that spreads over the ground.</summary>
    public class FireSpreader : MonoBehaviour
    {
        public int size;
        public bool initialized;

        public void Initialize(int size)
        {
            this.size = size;
            initialized = true;
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Effects
{
    public enum DecalType
    {
        Blood,
        Acid,
        Oil,
        Water,
    }

    public class BloodEffectData : ScriptableObject
    {
        public DecalType bloodType;
        public Material trailMaterial;
        public Material decalMaterial;
        public BloodDecal decalPrefab;
        public Color bloodColor;
        public float bloodDropSize;
        public float decalOverlapRadius;
        public float shrinkDelay;
        public float shrinkDuration;
        public EntityAttribute statusToApply;
        public float value;
        public float period;
        public float radius;
        public float initialDelay;
        public float duration;
    }

    /// <summary>A puddle on the ground that applies its status to what stands in it.</summary>
    public class BloodDecal : MonoBehaviour
    {
        public SphereCollider trigger;
        public BloodEffectData data;
        public AutoPooledObject poolReference;
        public float scale;

        public void Setup(BloodEffectData data, float scale)
        {
            this.data = data;
            this.scale = scale;
            if (trigger != null && data != null) trigger.radius = data.radius;
        }
    }

    /// <summary>Flying drops of blood and other liquids.</summary>
    public class BloodProjectileSystemNEW : StaticInstance<BloodProjectileSystemNEW>
    {
        public struct Drop
        {
            public Vector3 position;
            public Vector3 velocity;
            public BloodEffectData data;
            public int roomIndex;
        }

        public BloodEffectData[] bloodEffectData = new BloodEffectData[0];
        public List<Drop> drops = new List<Drop>();

        public void Spawn(Vector3 from, Vector3 velocity, BloodEffectData data, int roomIndex)
        {
            drops.Add(new Drop { position = from, velocity = velocity, data = data, roomIndex = roomIndex });
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Audio
{
    /// <summary>The game's shared sounds.</summary>
    public class SoundBank : StaticInstance<SoundBank>
    {
        public SoundEvent soundImpactRicochet;
        public SoundEvent soundImpactHitCrit;
        public SoundEvent soundUiWeaponOilEnchant;
        public SoundEvent soundUiQuestComplete;
        public SoundEvent soundUiPositiveServiceConfirm;
        public SoundEvent soundUiDurabilityApparelBreak;
        public SoundEvent soundUiOptionsMenuOpen;
        public SoundEvent soundUiOptionsMenuClose;
        public SoundEvent soundUiGenericInventoryUp;
        public SoundEvent soundUiGenericInventoryDown;
        public SoundEvent soundLadderStep;
        public SoundEvent soundWaterSplashBig;
        public SoundEvent soundWaterSplashMedium;
        public SoundEvent soundWaterSplashSmall;
        public SoundEvent soundWaterSplashCasing;
        public SoundEvent soundWaterSplashProjectile;
    }
}
