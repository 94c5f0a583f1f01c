// Stand-in for the game's units: health through their stats, the damage and death path, factions and unit definitions.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    /// <summary>A room of the level; loot and liquids are kept per room.</summary>
    public class Room
    {
        public int roomIndex;
    }
}

namespace PerfectRandom.Sulfur.Core.Units
{
    public enum UnitState
    {
        Alive,
        Dead,
    }

    public enum FactionIds
    {
        Player = 1,
        Monsters = 2,
        Neutral = 3,
    }

    [Flags]
    public enum UnitType
    {
        Humanoid = 1,
        Undead = 4,
    }

    [Serializable]
    public struct UnitId : IEquatable<UnitId>
    {
        public ushort value;

        public UnitId(ushort value)
        {
            this.value = value;
        }

        public bool Equals(UnitId other) => value == other.value;
        public override bool Equals(object obj) => obj is UnitId other && Equals(other);
        public override int GetHashCode() => value;

        public static bool operator ==(UnitId a, UnitId b) => a.value == b.value;
        public static bool operator !=(UnitId a, UnitId b) => a.value != b.value;
    }

    /// <summary>A unit's definition.</summary>
    public class UnitSO : ScriptableObject
    {
        public UnitId id;
        public bool isCivilian;
        public UnitType unitType;
        public FactionIds faction = FactionIds.Monsters;
        public float maxHealth = 100f;
        /// <summary>How much a body of this kind holds, an attribute of each unit.</summary>
        public float volatility = 1f;
        /// <summary>The poison a unit of this kind carries on its skin, a status it is born with.</summary>
        public float poisonOnTouch;

        /// <summary>Creates a living unit of this kind at the position.</summary>
        public Task<Unit> SpawnUnitAsync(MonoBehaviour owner, Vector3 position, Quaternion rotation)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            go.transform.rotation = rotation;
            Npc npc = go.AddComponent<Npc>();
            go.layer = Mathf.Max(0, LayerMask.NameToLayer("Entities"));
            CapsuleCollider body = go.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 1f, 0f);
            npc.mainCollider = body;
            npc.Initialize(this);
            UnitManager manager = StaticInstance<UnitManager>.Instance;
            if (manager != null) manager.units.Add(npc);
            return Task.FromResult<Unit>(npc);
        }
    }

    public class Unit : MonoBehaviour
    {
        public UnitSO unitSO;
        public bool isPlayer;
        public Hitmesh hitmesh;
        public Room currentRoom;
        public FactionIds faction = FactionIds.Monsters;
        public bool hasDroppedLoot;
        public float invulnerableUntil = float.NegativeInfinity;

        /// <summary>Who applied each status last.</summary>
        public Dictionary<EntityAttributes, Unit> appliedStatusSources = new Dictionary<EntityAttributes, Unit>();

        private EntityStats _stats;

        public EntityStats Stats
        {
            get
            {
                if (_stats == null) _stats = new EntityStats(this);
                return _stats;
            }
            set { _stats = value; }
        }

        public UnitState UnitState { get; set; } = UnitState.Alive;

        public bool IsAlive => UnitState != UnitState.Dead;

        public bool IsPetrified { get; set; }

        /// <summary>Sets the faction, the definition and full health.</summary>
        public void Initialize(UnitSO definition)
        {
            unitSO = definition;
            if (definition != null)
            {
                faction = definition.faction;
                Stats.SetBaseAttribute(EntityAttributes.MaxHealth, definition.maxHealth);
                Stats.SetBaseAttribute(EntityAttributes.Volatility, definition.volatility);
                Stats.SetStatus(EntityAttributes.PoisonOnTouch, definition.poisonOnTouch, false);
            }
            Stats.SetStatus(EntityAttributes.Health, Stats.GetAttribute(EntityAttributes.MaxHealth), true);
            UnitState = UnitState.Alive;
        }

        public bool IsHostileTo(FactionIds other)
        {
            return faction != other && faction != FactionIds.Neutral && other != FactionIds.Neutral;
        }

        public void RegisterAppliedStatus(EntityAttributes status, Unit source)
        {
            appliedStatusSources[status] = source;
        }

        public void SetInvulnerableForDuration(float duration)
        {
            invulnerableUntil = Time.time + duration;
        }

        /// <summary>The one path every blow takes: lowers health, shares it on, then asks whether it kills.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveDamage(float damage, DamageSourceData sourceData, Hitmesh.Data hitData, Vector3? hitPoint)
        {
            if (!IsAlive || damage <= 0f || Time.time < invulnerableUntil) return;
            Stats.ModifyStatus(EntityAttributes.Health, -damage, false);

            if (sourceData.sourceEffect != EntityAttributes.Voodoo && Stats.GetStatus(EntityAttributes.HexLink) > 0f)
                AttributeEffect.DistributeVoodooDamage(this, damage, sourceData);

            Unit attacker = sourceData.sourceUnit;
            if (sourceData.sourceEffect != EntityAttributes.CrusaderDamage && attacker != null && attacker.Stats != null)
            {
                float crusader = attacker.Stats.GetAttribute(EntityAttributes.CrusaderDamage);
                if (crusader > 0f) AttributeEffect.DealCrusaderDamage(this, crusader, sourceData);
            }

            if (CheckShouldDie()) Die();
        }

        /// <summary>Whether the unit's state now kills it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckShouldDie()
        {
            return IsAlive && Stats.GetStatus(EntityAttributes.Health) <= 0f;
        }

        public virtual void Die()
        {
            if (!IsAlive) return;
            Stats.SetStatus(EntityAttributes.Health, 0f, true);
            UnitState = UnitState.Dead;
            SpawnLoot();
        }

        /// <summary>Pays out the unit's loot once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnLoot()
        {
            if (hasDroppedLoot) return;
            hasDroppedLoot = true;
        }
    }

    /// <summary>The AI's memory of whom it has seen.</summary>
    public class AiAgent
    {
        public Unit lastSeenUnit;
        public Vector3 lastSeenPosition;
        public Vector3 lastSeenVelocity;

        public void ReportLastSeen(Unit unit, Vector3 position, Vector3 velocity, bool alert)
        {
            lastSeenUnit = unit;
            lastSeenPosition = position;
            lastSeenVelocity = velocity;
        }
    }

    public class Npc : Unit
    {
        public Collider mainCollider;
        public bool IsProtectedNpc { get; set; }
        public AiAgent AiAgent { get; set; } = new AiAgent();
        public bool hasBeenAggroedOnce;
        public float bonusMoveSpeed;
        public float opacity = 1f;

        public void OnFirstAggro()
        {
            hasBeenAggroedOnce = true;
        }

        public void ScaleUnit(float scale, float duration)
        {
            transform.localScale = new Vector3(scale, scale, scale);
        }

        public void SetBonusMoveSpeed(float bonus)
        {
            bonusMoveSpeed = bonus;
        }

        /// <summary>Bursts the body: nothing of it is left.</summary>
        public void SpawnGibExplosion()
        {
            Destroy(gameObject);
        }

        public void RequestUnitOpacity(float value)
        {
            opacity = value;
        }

        // The force that moves a unit one metre.
        private const float ForcePerMetre = 200f;

        /// <summary>Stand-in only: the last push received, its direction scaled by its force.</summary>
        public Vector3 lastKnockback;

        /// <summary>The unit is pushed along the direction, further the greater the force.</summary>
        public void ReceiveKnockback(Vector3 direction, float force, float orientationSpeed, bool interrupt, bool ragdoll)
        {
            lastKnockback = direction.normalized * force;
            transform.position += direction.normalized * (force / ForcePerMetre);
        }
    }

    public class UnitManager : StaticInstance<UnitManager>
    {
        public List<Npc> units = new List<Npc>();

        public Npc[] GetAllNpcs(bool includeDeadAndUnconscious)
        {
            List<Npc> found = new List<Npc>();
            for (int i = 0; i < units.Count; i++)
            {
                Npc npc = units[i];
                if (npc == null) continue;
                if (!includeDeadAndUnconscious && npc.UnitState != UnitState.Alive) continue;
                found.Add(npc);
            }
            return found.ToArray();
        }
    }
}

namespace PerfectRandom.Sulfur.Core.DataStorage
{
    /// <summary>The ids of the game's own units that are named in code.</summary>
    public static class UnitIds
    {
        public static readonly UnitId BlackGuildLucia = new UnitId(101);
        public static readonly UnitId GoblinWizardFire = new UnitId(102);
        public static readonly UnitId GoblinWizardFrost = new UnitId(103);
        public static readonly UnitId GoblinWizardPoison = new UnitId(104);
        public static readonly UnitId GoblinWizardElectricity = new UnitId(105);
    }
}
