// Stand-in for the game's entity stats: attributes, statuses, modifiers and world resources kept in dictionaries.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.CharacterStats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using Sonity;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.CharacterStats
{
    /// <summary>
    /// EntityStats keeps a unit's numbers in dictionaries, where a missing key reads as zero. An
    /// attribute is its base with modifiers applied in two passes, first flat values and summed
    /// percent-add fractions, then each percent-mul and constant multiplier in turn; base 100, flat
    /// +20, percent-adds 0.5 and 0.25 and constant 2 give 120 × 1.75 × 2 = 420. Without overwrite,
    /// statuses are clamped to zero and a cap: health by max health when that has a base or
    /// modifiers, others by an active maximum, else unbounded. Resources are floored at zero, and
    /// WorldResource.For caches one asset per id. The AttributeEffect helpers re-tag the source
    /// before ReceiveDamage: crusader damage as holy, and voodoo at half to every other
    /// manager-listed NPC with positive HexLink.
    /// </summary>
    public enum StatModType
    {
        Flat = 100,
        PercentAdd = 200,
        PercentMul = 300,
        ConstantMultiplier = 400,
    }

    public class StatModifier
    {
        public readonly float Value;
        public readonly StatModType Type;
        public readonly uint Id;

        public StatModifier(float value, StatModType type, uint id)
        {
            Value = value;
            Type = type;
            Id = id;
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Stats
{
    public enum EntityAttributes : ushort
    {
        UNSET = 0,
        MaxHealth = 1,
        Health = 2,
        DamageOutput = 3,
        MissileDamageOutput = 4,
        Fire = 5,
        Cold = 6,
        Poison = 7,
        Acid = 8,
        Wet = 9,
        Electric = 10,
        Bleed = 11,
        Curse = 12,
        Fear = 13,
        Blind = 14,
        StatusIsBurning = 15,
        HexLink = 16,
        NailedDamageBank = 17,
        Volatility = 18,
        InstantDeathOnTouch = 19,
        PoisonOnTouch = 20,
        ClearsPuddles = 21,
        NoEnemyAggression = 22,
        CrusaderDamage = 24,
        Voodoo = 25,
        IS_IMMUNE_TO_EFFECT = 26,
        ATTR_CULLING_AGE = 27,
        ATTR_COMBUST_DAMAGE = 28,
        ATTR_HIT_EFFECT_CHANCE_CONTAGION_REMOVE = 29,
        Count = 40,
    }

    public enum WorldResources
    {
        None,
        Ammunition,
    }

    /// <summary>A resource asset, such as the ammunition pool.</summary>
    public class WorldResource : ScriptableObject
    {
        private static readonly Dictionary<WorldResources, WorldResource> Assets = new Dictionary<WorldResources, WorldResource>();

        public WorldResources id;

        /// <summary>The asset for a resource id.</summary>
        public static WorldResource For(WorldResources id)
        {
            if (!Assets.TryGetValue(id, out WorldResource asset) || asset == null)
            {
                asset = CreateInstance<WorldResource>();
                asset.id = id;
                asset.name = id.ToString();
                Assets[id] = asset;
            }
            return asset;
        }
    }

    /// <summary>An attribute's asset.</summary>
    public class EntityAttribute : ScriptableObject
    {
        public EntityAttributes id;
    }

    /// <summary>Indices that are currently in force.</summary>
    public class ActiveStatsList<T>
    {
        public List<T> items = new List<T>();

        public bool Contains(T item) => items.Contains(item);
    }

    /// <summary>Who and what a blow came from.</summary>
    public struct DamageSourceData
    {
        public EntityAttributes sourceEffect;
        public DamageTypes damageType;
        public Unit sourceUnit;
        public Weapon sourceWeapon;
    }

    /// <summary>A status's definition, and the shared-damage effects.</summary>
    public class AttributeEffect : ScriptableObject
    {
        public SoundEvent loopEvent;
        public SoundEvent activateEvent;

        /// <summary>The attacker's crusader damage, dealt back to the unit struck.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DealCrusaderDamage(Unit unit, float damage, DamageSourceData sourceData)
        {
            if (unit == null || damage <= 0f) return;
            DamageSourceData crusader = sourceData;
            crusader.sourceEffect = EntityAttributes.CrusaderDamage;
            crusader.damageType = DamageTypes.Holy;
            unit.ReceiveDamage(damage, crusader, default, null);
        }

        /// <summary>Shares half of a blow on a linked unit with every other linked unit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DistributeVoodooDamage(Unit unit, float damage, DamageSourceData sourceData)
        {
            UnitManager manager = StaticInstance<UnitManager>.Instance;
            if (manager == null || damage <= 0f) return;
            DamageSourceData shared = sourceData;
            shared.sourceEffect = EntityAttributes.Voodoo;
            Npc[] all = manager.GetAllNpcs(false);
            for (int i = 0; i < all.Length; i++)
            {
                Npc other = all[i];
                if (other == null || other == unit || other.Stats.GetStatus(EntityAttributes.HexLink) <= 0f) continue;
                other.ReceiveDamage(damage * 0.5f, shared, default, null);
            }
        }
    }

    /// <summary>A unit's numbers: base attributes with modifiers, current statuses and carried resources.</summary>
    public class EntityStats
    {
        public Unit owner;
        public Dictionary<EntityAttributes, float> baseAttributes = new Dictionary<EntityAttributes, float>();
        public Dictionary<EntityAttributes, float> statuses = new Dictionary<EntityAttributes, float>();
        public Dictionary<EntityAttributes, List<StatModifier>> modifiers = new Dictionary<EntityAttributes, List<StatModifier>>();
        public Dictionary<WorldResources, int> worldResources = new Dictionary<WorldResources, int>();
        public ActiveStatsList<int> activeMaxEntityStatusValues = new ActiveStatsList<int>();
        public float[] maxEntityStatusValues = new float[(int)EntityAttributes.Count];

        public EntityStats(Unit owner)
        {
            this.owner = owner;
        }

        public void SetBaseAttribute(EntityAttributes attribute, float value)
        {
            baseAttributes[attribute] = value;
        }

        /// <summary>The base value with every modifier applied: flat first, then percentages, then multipliers.</summary>
        public float GetAttribute(EntityAttributes attribute)
        {
            baseAttributes.TryGetValue(attribute, out float value);
            if (!modifiers.TryGetValue(attribute, out List<StatModifier> list)) return value;
            float percentAdd = 0f;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Type == StatModType.Flat) value += list[i].Value;
                else if (list[i].Type == StatModType.PercentAdd) percentAdd += list[i].Value;
            }
            value *= 1f + percentAdd;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Type == StatModType.PercentMul) value *= 1f + list[i].Value;
                else if (list[i].Type == StatModType.ConstantMultiplier) value *= list[i].Value;
            }
            return value;
        }

        public bool TryGetAttribute(EntityAttributes attribute, out float value)
        {
            if (!baseAttributes.ContainsKey(attribute) && !modifiers.ContainsKey(attribute))
            {
                value = 0f;
                return false;
            }
            value = GetAttribute(attribute);
            return true;
        }

        public void AddModifier(EntityAttributes attribute, StatModifier modifier)
        {
            if (!modifiers.TryGetValue(attribute, out List<StatModifier> list))
            {
                list = new List<StatModifier>();
                modifiers[attribute] = list;
            }
            list.Add(modifier);
        }

        public void RemoveModifier(EntityAttributes attribute, uint id)
        {
            if (modifiers.TryGetValue(attribute, out List<StatModifier> list))
                list.RemoveAll(m => m.Id == id);
        }

        public float GetStatus(EntityAttributes status)
        {
            statuses.TryGetValue(status, out float value);
            return value;
        }

        /// <summary>
        /// Sets a status, held between 0 and its cap (health by max health, others by an active
        /// maximum). Overwrite sets the value as given.
        /// </summary>
        public void SetStatus(EntityAttributes status, float value, bool overwrite)
        {
            if (!overwrite)
            {
                if (value < 0f) value = 0f;
                float cap = Cap(status);
                if (value > cap) value = cap;
            }
            statuses[status] = value;
        }

        public void ModifyStatus(EntityAttributes status, float amount, bool overwrite)
        {
            SetStatus(status, GetStatus(status) + amount, overwrite);
        }

        private float Cap(EntityAttributes status)
        {
            if (status == EntityAttributes.Health)
                return TryGetAttribute(EntityAttributes.MaxHealth, out float max) ? max : float.PositiveInfinity;
            int index = (int)status;
            if (index < maxEntityStatusValues.Length && activeMaxEntityStatusValues.Contains(index))
                return maxEntityStatusValues[index];
            return float.PositiveInfinity;
        }

        public int GetWorldResource(WorldResources resource)
        {
            worldResources.TryGetValue(resource, out int amount);
            return amount;
        }

        public int GetWorldResource(WorldResource worldResource)
        {
            return worldResource != null ? GetWorldResource(worldResource.id) : 0;
        }

        /// <summary>Adds to (or, negative, takes from) a carried resource; never below zero.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ModifyWorldResource(WorldResource worldResource, int amount, object source)
        {
            if (worldResource == null) return;
            int now = GetWorldResource(worldResource.id) + amount;
            worldResources[worldResource.id] = now < 0 ? 0 : now;
        }

        public void ModifyWorldResource(WorldResources resource, int amount, string source)
        {
            ModifyWorldResource(WorldResource.For(resource), amount, (object)source);
        }
    }
}
