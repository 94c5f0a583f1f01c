// Stand-in for the game's projectiles and hits: the hit packet, the unit hit path, hit meshes and the asset definitions.
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.CharacterStats;
using PerfectRandom.Sulfur.Core.HitboxColliders;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using Sonity;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace PerfectRandom.Sulfur.Core
{
    /// <summary>
    /// ProjectileUtilities.ProcessUnitHit returns at once if the target or data is null; otherwise
    /// it takes the data's explicit damage, or sums the ray's damage components when that is zero
    /// or less, and passes it to the target's ReceiveDamage with the data's source unit, else the
    /// caller's. If the target is still alive, each on-hit modifier whose chance is below 100 is
    /// rolled in percent, and each modifier that lands is registered against the source unit and
    /// added to the target's status. Hitmesh.PointInShape tests its spheres in list order, each
    /// grown by the given radius, and reports the first match with the nearest point clamped inside
    /// that sphere. The beam drawer and render pass have empty bodies; the remaining types only
    /// hold fields.
    /// </summary>
    public enum DamageTypes
    {
        Default,
        Bullet,
        SwordDamage,
        Chemical,
        Burn,
        Freeze,
        Holy,
        Void,
        Shock,
        Corrosion,
        Explosion,
        Spell,
        Lightning,
    }

    public enum ProjectileEffect
    {
        Kinetic,
        Fire,
        Cold,
        Electricity,
        Poison,
        Holy,
        Magic,
        Explosion,
    }

    public enum ProjectileTypes
    {
        Bullet,
        Frost,
        Spell,
    }

    public enum CaliberTypes
    {
        None,
        Default,
    }

    public enum ExplosionTypes
    {
        Small,
        Medium,
        Large,
    }

    /// <summary>A list whose entries are added by reference, as the hit packet fills it.</summary>
    public class ValueList<T> : List<T>
    {
        public void Add(ref T item)
        {
            Add(item);
        }
    }

    public struct ProjectileDamage
    {
        public float damage;
        public DamageTypes damageType;
        public float penetration;

        public ProjectileDamage(float damage, DamageTypes damageType, float penetration)
        {
            this.damage = damage;
            this.damageType = damageType;
            this.penetration = penetration;
        }
    }

    /// <summary>A status a hit applies, with its chance in percent.</summary>
    public struct ModifierData
    {
        public EntityAttributes attribute;
        public float value;
        public StatModType modType;
        public float procChance;
    }

    public struct ProjectileRay
    {
        public float3 position;
        public ProjectileTypes type;
        public float radius;
        public ProjectileEffect effect;
        public float3 shotOrLastBounceFrom;
        public float3 barrelPosition;
        public float startTime;
        public int ownerInstID;
        public bool playImpactSounds;
        public ValueList<ProjectileDamage> damageComps;

        public ProjectileRay(float3 position, ProjectileTypes type)
        {
            this.position = position;
            this.type = type;
            radius = 0f;
            effect = ProjectileEffect.Kinetic;
            shotOrLastBounceFrom = position;
            barrelPosition = position;
            startTime = 0f;
            ownerInstID = 0;
            playImpactSounds = false;
            damageComps = new ValueList<ProjectileDamage>();
        }
    }

    public class ProjectileData
    {
        public DamageTypes damageType;
        public CaliberTypes caliber;
        public bool isPlayer;
        public Unit sourceUnit;
        public float3 ownerPosition;
        public float explicitDamage;
        public ValueList<ModifierData> modifiersOnHit = new ValueList<ModifierData>();
    }

    public static class ProjectileUtilities
    {
        /// <summary>
        /// Lands a hit on a unit: its damage through the unit's damage path, then, if it lives,
        /// the statuses the hit carries.
        /// </summary>
        public static void ProcessUnitHit(float3 point, float3 normal, ProjectileRay ray, ProjectileData data,
            Hitmesh.Data hitData, Unit target, Unit source)
        {
            if (target == null || data == null) return;
            float damage = data.explicitDamage;
            if (damage <= 0f && ray.damageComps != null)
            {
                for (int i = 0; i < ray.damageComps.Count; i++) damage += ray.damageComps[i].damage;
            }
            DamageSourceData sourceData = new DamageSourceData
            {
                damageType = data.damageType,
                sourceUnit = data.sourceUnit != null ? data.sourceUnit : source,
            };
            target.ReceiveDamage(damage, sourceData, hitData, new Vector3(point.x, point.y, point.z));
            if (!target.IsAlive || data.modifiersOnHit == null) return;
            for (int i = 0; i < data.modifiersOnHit.Count; i++)
            {
                ModifierData modifier = data.modifiersOnHit[i];
                if (modifier.procChance < 100f && UnityEngine.Random.value * 100f >= modifier.procChance) continue;
                if (sourceData.sourceUnit != null) target.RegisterAppliedStatus(modifier.attribute, sourceData.sourceUnit);
                target.Stats.ModifyStatus(modifier.attribute, modifier.value, false);
            }
        }
    }

    public class ProjectileSystem : StaticInstance<ProjectileSystem>
    {
        public LayerMask collisionLayers;
    }

    /// <summary>The body's hit shapes: spheres, each a part.</summary>
    public class Hitmesh : MonoBehaviour
    {
        public struct Data
        {
        }

        public struct Sphere
        {
            public Vector3 center;
            public float radius;
            public Parts part;
        }

        public int hitboxFrameIndex = -1;
        public List<Sphere> shapes = new List<Sphere>();

        public bool PointInShape(Vector3 point, out ShapeId shape, out Vector3 closestPoint, float radius)
        {
            for (int i = 0; i < shapes.Count; i++)
            {
                Vector3 offset = point - shapes[i].center;
                float reach = shapes[i].radius + radius;
                if (offset.sqrMagnitude <= reach * reach)
                {
                    shape = new ShapeId { part = shapes[i].part };
                    closestPoint = offset.sqrMagnitude > 0f
                        ? shapes[i].center + offset.normalized * Mathf.Min(offset.magnitude, shapes[i].radius)
                        : shapes[i].center;
                    return true;
                }
            }
            shape = default;
            closestPoint = point;
            return false;
        }
    }

    public class RailgunVFX : StaticInstance<RailgunVFX>
    {
        /// <summary>Draws a beam; nothing is drawn here.</summary>
        public void PushBeam(List<float3> points, Vector3 trailStart, Vector3 tip, float thickness, float endFlare, bool fade)
        {
        }
    }

    public class ProjectileEffectBehaviour : MonoBehaviour
    {
        public SoundEvent loopEvent;
    }

    public class ProjectileEffectDefinition : ScriptableObject
    {
        public SoundEvent soundEventShot;
        public SoundEvent soundEventImpact;
        public ProjectileEffectBehaviour trailEffectPrefab;
    }

    public class ExplosionDefinition : ScriptableObject
    {
        public SoundEvent soundEventExplosion;
    }

    public class ProjectileDefinition : ScriptableObject
    {
        public SoundEvent soundPassby;
        public SoundEvent soundImpactOverride;
        public SoundEvent soundPlayerDamage;
    }

    public class MaterialSetting : ScriptableObject
    {
        public SoundEvent soundImpactBullet;
        public SoundEvent soundFootstepPlayer;
    }

    /// <summary>The game's GPU instancing render pass.</summary>
    public class InstancingPass : ScriptableRenderPass
    {
        /// <summary>Draws the instanced projectiles; nothing is drawn here.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
        {
        }
    }

    public class SulfurCustomRendering : MonoBehaviour
    {
        public static SulfurCustomRendering instance;

        public Mesh projectileMesh;
        public Material projectileMaterial;

        public SulfurCustomRendering()
        {
            instance = this;
        }
    }

    public class ProjectileRendering
    {
        /// <summary>One projectile as the shader buffer lays it out.</summary>
        public struct InstanceData
        {
            public float3 position0;
            public float3 position1;
            public float3 position2;
            public float3 position3;
            public float3 position4;
            public float3 mainColor;
            public float3 coreColor;
            public float scale;
            public float innerWidth;
            public float outerWidth;
        }
    }
}

namespace PerfectRandom.Sulfur.Core.HitboxColliders
{
    public enum Parts
    {
        Body,
        Shield,
    }

    public struct ShapeId
    {
        public Parts part;
    }
}
