// Stand-in for the game's held items and weapons: trigger, shooting (a bullet along the view), reloading and throwing.
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.Weapons
{
    /// <summary>Anything the player holds in hand.</summary>
    public class Holdable : MonoBehaviour
    {
        public InventoryItem inventoryItem;
        public Vector3 weaponOffset;
        public Vector3 weaponOffsetRotation;
        public bool triggerHeld;

        /// <summary>Presses or releases the trigger; a weapon fires on the press.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTrigger(bool state)
        {
            triggerHeld = state;
            if (state && this is Weapon weapon) weapon.AttemptShoot();
        }
    }

    public class Weapon : Holdable
    {
        public WeaponSO weaponDefinition;
        public Unit owner;
        public int ammoInMagazine;

        public ItemDefinition ItemDefinition
        {
            get { return inventoryItem != null && inventoryItem.itemDefinition != null ? inventoryItem.itemDefinition : weaponDefinition; }
        }

        /// <summary>Fires one round if the magazine holds one: a bullet along the view, into the first unit it meets.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptShoot()
        {
            if (ammoInMagazine <= 0) return;
            ammoInMagazine--;
            Camera eye = Camera.main;
            if (eye == null || !Physics.Raycast(eye.transform.position, eye.transform.forward, out RaycastHit hit, 200f)) return;
            Unit target = hit.collider.GetComponentInParent<Unit>();
            if (target == null || target == owner) return;
            float damage = weaponDefinition != null && weaponDefinition.overrideDamage > 0f ? weaponDefinition.overrideDamage : 10f;
            target.ReceiveDamage(damage, new DamageSourceData { damageType = DamageTypes.Bullet, sourceUnit = owner, sourceWeapon = this },
                default, hit.point);
        }

        /// <summary>Fills the magazine from the owner's carried ammunition.</summary>
        public void Reload()
        {
            Unit holder = owner;
            if (holder == null)
            {
                GameManager game = StaticInstance<GameManager>.Instance;
                holder = game != null ? game.PlayerUnit : null;
            }
            if (holder == null || weaponDefinition == null) return;
            int needed = weaponDefinition.magazineSize - ammoInMagazine;
            int carried = holder.Stats.GetWorldResource(WorldResources.Ammunition);
            int taken = needed < carried ? needed : carried;
            if (taken <= 0) return;
            holder.Stats.ModifyWorldResource(WorldResource.For(WorldResources.Ammunition), -taken, this);
            ammoInMagazine += taken;
        }
    }

    public class ThrowableWeapon : Holdable
    {
        public bool ignoreThrowing;

        /// <summary>Throws the held item, which uses it up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Throw()
        {
            if (ignoreThrowing) return;
            ConsumeWithoutThrowing();
        }

        /// <summary>Uses the held item up without anything leaving the hand.</summary>
        public void ConsumeWithoutThrowing()
        {
            if (inventoryItem != null) inventoryItem.GetConsumedByExternalFactor(gameObject);
        }
    }
}
