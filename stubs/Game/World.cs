// Stand-in for the game's world pieces: movement and camera, the developer spawn menu, fire, liquids and the sound bank.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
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

        /// <summary>Walks the body the way the movement stick points, at the movement speed.</summary>
        private void Update()
        {
            GameManager game = StaticInstance<GameManager>.Instance;
            if (game == null || game.InputActions == null) return;
            Vector2 stick = game.InputActions.OnFoot.Movement.ReadValue<Vector2>();
            Vector3 way = transform.TransformDirection(new Vector3(stick.x, 0f, stick.y));
            if (way.sqrMagnitude > 1f) way.Normalize();
            transform.position += way * GetMovementSpeed() * Time.deltaTime;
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
    /// <summary>A fire that spreads over the ground, and goes out once it has burnt its time.</summary>
    public class FireSpreader : MonoBehaviour
    {
        // How long a flame burns, from the frame it is first lit.
        private const float BurnTime = 10f;

        public int size;

        public void Initialize(int size)
        {
            this.size = size;
        }

        private void Start()
        {
            Destroy(gameObject, BurnTime);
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

    /// <summary>
    /// A puddle on the ground that applies its status to what stands in it: after its initial delay, every period, each
    /// unit within its radius gets the value, until its duration (where it has one) ends and the puddle is gone.
    /// </summary>
    public class BloodDecal : MonoBehaviour
    {
        public SphereCollider trigger;
        public BloodEffectData data;
        public AutoPooledObject poolReference;
        public float scale;

        private float _laid;
        private float _next;

        public void Setup(BloodEffectData data, float scale)
        {
            this.data = data;
            this.scale = scale;
            if (trigger != null && data != null) trigger.radius = data.radius;
            _laid = Time.time;
            _next = _laid + (data != null ? data.initialDelay : 0f);
        }

        private void Update()
        {
            if (data == null) return;
            if (data.duration > 0f && Time.time >= _laid + data.initialDelay + data.duration)
            {
                AutoPool pool = StaticInstance<AutoPool>.Instance;
                if (poolReference != null && pool != null) pool.ReleaseInstance(poolReference);
                else gameObject.SetActive(false);
                return;
            }
            if (data.statusToApply == null || Time.time < _next) return;
            _next = Time.time + data.period;
            var reached = new HashSet<Unit>();
            foreach (Collider standing in Physics.OverlapSphere(transform.position, data.radius, -1, QueryTriggerInteraction.Ignore))
            {
                Unit unit = standing.GetComponentInParent<Unit>();
                if (unit != null && reached.Add(unit)) unit.Stats.ModifyStatus(data.statusToApply.id, data.value, false);
            }
        }
    }

    /// <summary>
    /// Flying drops of blood and other liquids. A drop falls under gravity until its path meets the
    /// level's geometry, and there lays a puddle of its liquid taken from the pool.
    /// </summary>
    public class BloodProjectileSystemNEW : StaticInstance<BloodProjectileSystemNEW>
    {
        public struct Drop
        {
            public Vector3 position;
            public Vector3 velocity;
            public BloodEffectData data;
            public int roomIndex;
            public float age;
        }

        // A drop that has met nothing in this time is let go.
        private const float MaxFlight = 10f;

        public BloodEffectData[] bloodEffectData = new BloodEffectData[0];
        /// <summary>The drops in flight.</summary>
        public List<Drop> drops = new List<Drop>();

        /// <summary>Launches a drop. Its velocity is given per physics step (×50), so it flies at velocity × fixedDeltaTime metres a second.</summary>
        public void Spawn(Vector3 from, Vector3 velocity, BloodEffectData data, int roomIndex)
        {
            drops.Add(new Drop { position = from, velocity = velocity * Time.fixedDeltaTime, data = data, roomIndex = roomIndex });
        }

        public void Update()
        {
            GameManager game = StaticInstance<GameManager>.Instance;
            int mask = game != null ? game.geometryLayer.value : 0;
            float dt = Time.deltaTime;
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                Drop drop = drops[i];
                drop.velocity += Physics.gravity * dt;
                Vector3 step = drop.velocity * dt;
                drop.age += dt;
                if (Physics.Raycast(drop.position, step.normalized, out RaycastHit hit, step.magnitude, mask, QueryTriggerInteraction.Ignore))
                {
                    drops.RemoveAt(i);
                    Land(drop.data, hit.point, hit.normal);
                    continue;
                }
                drop.position += step;
                if (drop.age > MaxFlight) drops.RemoveAt(i);
                else drops[i] = drop;
            }
        }

        // The puddle lies flat on the surface the drop met.
        private static void Land(BloodEffectData data, Vector3 point, Vector3 normal)
        {
            AutoPool pool = StaticInstance<AutoPool>.Instance;
            BloodDecal decal = null;
            if (data == null || data.decalPrefab == null || pool == null || !pool.TryGetInstance(data.decalPrefab.gameObject, ref decal)) return;
            decal.transform.SetLocalPositionAndRotation(point, Quaternion.LookRotation(-normal));
            decal.gameObject.SetActive(true);
            decal.Setup(data, 1f);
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
