using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI.ItemDescription;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using HarmonyLib;
using UnholyRites.Content;
using UnholyRites.Spells;
using UnholyRites.Spells.Casting;
using UnityEngine;

namespace UnholyRites.Staves
{
    /// <summary>
    /// The staff the player has drawn, and the state of the attack and alternate
    /// fire buttons while it is drawn.
    /// </summary>
    internal static class HeldStaff
    {
        private static Weapon _weapon;
        private static bool _triggerHeld;
        private static bool _altPressed;

        internal static Weapon Weapon { get { return _weapon; } }

        /// <summary>Whether the player is holding the attack button down.</summary>
        internal static bool TriggerHeld
        {
            get { return _weapon != null && _triggerHeld; }
        }

        /// <summary>The drawn staff's item, or null if no staff is drawn.</summary>
        internal static InventoryItem Item
        {
            get { return _weapon != null ? _weapon.inventoryItem : null; }
        }

        /// <summary>
        /// Records the alternate fire button's state, and returns whether a fresh press
        /// should interrupt the player's sprint.
        /// </summary>
        internal static bool OnAimButton(bool pressed)
        {
            // The button was already reported pressed on this or the previous frame, so this
            // report continues a hold and is not a new press.
            bool continuing = _altPressed && Time.frameCount - _altFrame <= 1;
            _altPressed = pressed;
            _altFrame = Time.frameCount;
            if (!pressed) _altNeedsRelease = false;
            if (!pressed || continuing || !AltHeld || _weapon.weaponDefinition == null) return false;
            return _weapon.weaponDefinition.interuptSprintOnTriggerPull;
        }

        /// <summary>
        /// Whether the alternate fire button is held on a usable staff. A press that was
        /// already held when the staff was drawn does not count until it is released.
        /// </summary>
        internal static bool AltHeld
        {
            get
            {
                // The button state must be reported every frame. A report older than one frame
                // counts as released.
                if (_weapon == null || !_altPressed || _altNeedsRelease || Time.frameCount - _altFrame > 1)
                    return false;
                // A staff with no hand slots never has the alternate fire button held.
                if (StaffDefinitions.Of(Item).HandSlots <= 0) return false;
                InventoryItem item = Item;
                var manager = StaticInstance<GameManager>.Instance;
                return item != null && !item.IsBroken
                    && manager != null && !manager.HasLock(GameManager.PlayerLocks.UISubmit);
            }
        }

        /// <summary>Whether a staff is drawn.</summary>
        internal static bool Equipped { get { return _weapon != null; } }

        /// <summary>Whether the weapon is a staff.</summary>
        internal static bool IsStaff(Weapon weapon)
        {
            return weapon != null && weapon.inventoryItem != null
                && SpellContent.IsStaff(weapon.inventoryItem.itemDefinition);
        }

        /// <summary>The game reporting that the player pulled or released a trigger.</summary>
        internal static void OnTrigger(Weapon weapon, bool state)
        {
            // Reports from any weapon other than the one in the equipment slot are ignored.
            if (weapon == null || !ReferenceEquals(weapon, CurrentWeapon())) return;
            if (!IsStaff(weapon))
            {
                _triggerHeld = false;
                return;
            }
            _weapon = weapon;
            _triggerHeld = state;
        }

        /// <summary>What the equipment slot holds, taken over if that has changed.</summary>
        internal static void Refresh()
        {
            Weapon weapon = CurrentWeapon();
            if (!IsStaff(weapon))
            {
                _weapon = null;
                _triggerHeld = false;
                return;
            }
            // A different weapon instance counts as newly drawn, even if it is another staff. The
            // trigger is reset, and the alternate button must be released before it counts.
            bool drawn = !ReferenceEquals(_weapon, weapon);
            if (drawn)
            {
                _weapon = weapon;
                _triggerHeld = false;
                _altNeedsRelease = true;
                Acquisition.OnStaffDrawn();
                Acquisition.OfferStarterSpell(weapon.inventoryItem);
            }
        }

        /// <summary>The weapon the player currently holds, if any.</summary>
        private static Weapon CurrentWeapon()
        {
            GameManager manager = StaticInstance<GameManager>.Instance;
            EquipmentManager equipment = manager != null ? manager.EquipmentManager : null;
            if (equipment == null) return null;
            return equipment.CurrentHoldable as Weapon;
        }

        /// <summary>
        /// Starting far in the past makes the first reports neither continuing nor held.
        /// </summary>
        private static int _altFrame = -10;

        /// <summary>
        /// Set when a staff is drawn; the alternate fire button must be released once
        /// before it counts. Letting go clears this.
        /// </summary>
        private static bool _altNeedsRelease = true;
    }

    /// <summary>
    /// The mana chambers a staff can carry as an attachment, and how each of them
    /// refills the staff's mana.
    /// </summary>
    internal static class ManaChambers
    {
        internal const string RestingKey = "branedor.sulfur.unholy_rites:chamber_rest";
        internal const string BatteryKey = "branedor.sulfur.unholy_rites:chamber_cell";
        internal const string ReloadKey = "branedor.sulfur.unholy_rites:chamber_breech";
        internal const string ReapingKey = "branedor.sulfur.unholy_rites:chamber_reap";

        internal static readonly string[] Keys = { RestingKey, BatteryKey, ReloadKey, ReapingKey };

        /// <summary>The reaping chamber's share of the player's maximum health given back as mana per kill.</summary>
        internal const float ReapShare = 0.5f;

        /// <summary>What one kill is allowed to give back, as a share of the chamber's capacity.</summary>
        internal const float ReapCeiling = 0.5f;

        /// <summary>Mana trickled into a staff without a chamber, per second.</summary>
        internal const float TrickleRate = 30f;
        internal const float RestingRate = 150f;
        internal const float RestingDelay = 2.5f;
        /// <summary>Mana given for each coin's worth of ammunition.</summary>
        internal const float ManaPerCoin = 2f;

        /// <summary>What kind of chamber a staff carries. If there are two, the first is used.</summary>
        internal static ChamberKind Of(InventoryItem staff)
        {
            if (staff == null || staff.attachments == null) return ChamberKind.None;
            for (int i = 0; i < staff.attachments.Count; i++)
            {
                ChamberKind kind = KindOf(staff.attachments[i]);
                if (kind != ChamberKind.None) return kind;
            }
            return ChamberKind.None;
        }

        internal static ChamberKind KindOf(ItemDefinition item)
        {
            string key = SpellContent.ItemKeyOf(item);
            if (key == RestingKey) return ChamberKind.Resting;
            if (key == BatteryKey) return ChamberKind.Battery;
            if (key == ReloadKey) return ChamberKind.Reload;
            if (key == ReapingKey) return ChamberKind.Reaping;
            return ChamberKind.None;
        }

        /// <summary>A chamber's trickle a second.</summary>
        internal static float RateOf(ChamberKind kind)
        {
            switch (kind)
            {
                case ChamberKind.None: return TrickleRate;
                case ChamberKind.Resting: return RestingRate;
                // Battery, reload and reaping chambers give no trickle; they refill only by their
                // own means.
                default: return 0f;
            }
        }

        /// <summary>
        /// What a battery chamber pays for a cast the pool cannot afford: ammunition out of
        /// the caster's own stock, converted to mana at its market price.
        /// </summary>
        internal static void CoverShortfall(InventoryItem staff, ManaPool pool, float needed, Unit caster)
        {
            if (pool == null || pool.Current >= needed) return;
            if (Of(staff) != ChamberKind.Battery || caster == null || caster.Stats == null) return;
            float perCoin = UnitPrice(WorldResources.Ammunition) * ManaPerCoin;
            // The price is zero until the item database has been scanned, so nothing is sold then.
            // A cost above capacity could never be met, so no ammunition is spent on it.
            if (perCoin <= 0f || needed > pool.Capacity) return;
            // Rounded up so the pool always reaches the cost. With 10 mana, a cost of 25 and 6
            // mana per coin, 15 is missing, so 3 coins are taken and 18 added, leaving 28.
            int coins = Mathf.CeilToInt((needed - pool.Current) / perCoin);
            int carried = caster.Stats.GetWorldResource(WorldResources.Ammunition);
            // All or nothing: a player carrying fewer coins than needed loses no ammunition, and
            // the cast stays unaffordable.
            if (coins <= 0 || carried < coins) return;
            caster.Stats.ModifyWorldResource(WorldResources.Ammunition, -coins, "Unholy Rites battery chamber");
            pool.Add(coins * perCoin);
        }

        // --- the reload chamber ----------------------------------------------------
        /// <summary>
        /// Ammunition given back to the player while a reload chamber was equipped, per
        /// resource. Later ammunition taken is first set against this before it is paid
        /// out as mana.
        /// </summary>
        private static readonly Dictionary<WorldResources, int> Returned = new Dictionary<WorldResources, int>();

        internal static void OnAmmoTaken(WorldResources resource, int taken, float now)
        {
            var manager = StaticInstance<GameManager>.Instance;
            if (taken <= 0 || manager == null || manager.EquipmentManager == null) return;
            int back;
            Returned.TryGetValue(resource, out back);
            // Ammunition taken is first set against what was given back. With 5 returned and 8
            // taken, 5 are charged off, the record drops to 0, and only 3 are paid out as mana.
            int charged = back < taken ? back : taken;
            // The record is reduced even when no reload-chambered staff is equipped and no mana is
            // paid.
            Returned[resource] = back - charged;
            taken -= charged;
            float mana = taken * UnitPrice(resource) * ManaPerCoin;
            if (mana <= 0f) return;

            Dictionary<InventorySlot, InventoryItem> equipped = manager.EquipmentManager.EquippedItems;
            // Each slot's staff with a reload chamber gets the full amount. The mana is not split
            // between two such staves.
            Credit(equipped, InventorySlot.UNDEFINED1, mana, now);
            Credit(equipped, InventorySlot.UNDEFINED2, mana, now);
        }

        /// <summary>Whether a staff with a reload chamber in it is equipped.</summary>
        private static bool AnyBreechEquipped()
        {
            GameManager manager = StaticInstance<GameManager>.Instance;
            Dictionary<InventorySlot, InventoryItem> equipped
                = manager != null && manager.EquipmentManager != null ? manager.EquipmentManager.EquippedItems : null;
            return IsBreech(equipped, InventorySlot.UNDEFINED1) || IsBreech(equipped, InventorySlot.UNDEFINED2);
        }

        private static bool IsBreech(Dictionary<InventorySlot, InventoryItem> equipped, InventorySlot slot)
        {
            InventoryItem staff;
            return equipped != null
                && equipped.TryGetValue(slot, out staff)
                && staff != null
                && SpellContent.IsStaff(staff.itemDefinition)
                && Of(staff) == ChamberKind.Reload;
        }

        private static void Credit(Dictionary<InventorySlot, InventoryItem> equipped, InventorySlot slot, float mana, float now)
        {
            InventoryItem staff;
            if (equipped == null || !equipped.TryGetValue(slot, out staff) || staff == null) return;
            if (!SpellContent.IsStaff(staff.itemDefinition)) return;
            if (Of(staff) != ChamberKind.Reload) return;

            StaffMana.For(staff, now).Add(mana);
        }

        /// <summary>
        /// A kill's refill for a staff with a reaping chamber: <see cref="ReapShare"/> of the
        /// player's maximum health, capped at <see cref="ReapCeiling"/> of the pool's capacity.
        /// </summary>
        internal static void Reap(InventoryItem staff, float maxHealth, float now)
        {
            if (staff == null || maxHealth <= 0f || float.IsNaN(maxHealth)) return;
            if (Of(staff) != ChamberKind.Reaping) return;
            ManaPool pool = StaffMana.For(staff, now);
            // With 100 maximum health the share is 50. With a capacity of 80 the ceiling is 40, so
            // 40 is given.
            float give = Mathf.Min(maxHealth * ReapShare, pool.Capacity * ReapCeiling);
            pool.Add(give);
            Plugin.Log.LogInfo(string.Format(
                "Reaping chamber: a kill gave back {0:0.#} mana ({1:0}/{2:0}).",
                give, pool.Current, pool.Capacity));
        }

        internal static void OnAmmoReturned(WorldResources resource, int returned)
        {
            // Returns are recorded only while a reload-chambered staff is equipped. Returns made
            // at other times are never set against later takings.
            if (returned <= 0 || !AnyBreechEquipped()) return;
            int back;
            Returned.TryGetValue(resource, out back);
            Returned[resource] = back + returned;
        }

        /// <summary>
        /// What one unit of a resource costs: the cheapest item in the item database, per
        /// unit of the resource it gives when consumed. Cached once the database is available.
        /// </summary>
        internal static float UnitPrice(WorldResources resource)
        {
            float cached;
            // Zero is cached too, once the database has been scanned without a match. A database
            // that is not yet loaded returns 0 uncached, so a later call tries again.
            if (Prices.TryGetValue(resource, out cached)) return cached;

            float best = 0f;
            var async = StaticInstance<AsyncAssetLoading>.Instance;
            List<ItemDefinition> all = async != null && async.itemDatabase != null ? async.itemDatabase.GetRawList() : null;
            if (all == null) return 0f;
            for (int i = 0; i < all.Count; i++)
            {
                ItemDefinition item = all[i];
                if (item == null || item.resourceOnConsume == null || item.resourceOnConsume.Count == 0 || item.basePrice <= 0)
                    continue;
                // Only the first resource an item gives when consumed is considered.
                WorldResourceModifierContainer paid = item.resourceOnConsume[0];
                if (paid.resource != resource || paid.amount <= 0) continue;
                // An item priced 30 that gives 10 units costs 3 a unit, which is worth 6 mana.
                float perUnit = item.basePrice / (float)paid.amount;
                // A best of zero means none found yet, so the first candidate always replaces it.
                if (best <= 0f || perUnit < best) best = perUnit;
            }

            Prices[resource] = best;
            Plugin.Log.LogInfo(string.Format("Chamber price of {0}: {1:0.##} a unit, {2:0.##} mana.", resource, best, best * ManaPerCoin));
            return best;
        }

        private static readonly Dictionary<WorldResources, float> Prices = new Dictionary<WorldResources, float>();
    }

    /// <summary>
    /// The oaths: passive items the mod adds, one of which may be worn in a passive slot.
    /// </summary>
    internal static class Oaths
    {
        internal const string CatalystKey = "branedor.sulfur.unholy_rites:oath_catalyst";
        internal const string VigilKey = "branedor.sulfur.unholy_rites:oath_vigil";
        internal const string NailKey = "branedor.sulfur.unholy_rites:oath_nail";
        internal const string SutureKey = "branedor.sulfur.unholy_rites:oath_suture";
        internal const string BloodKey = "branedor.sulfur.unholy_rites:oath_blood";

        /// <summary>Every oath, by item key.</summary>
        internal static readonly string[] Keys = { CatalystKey, VigilKey, NailKey, SutureKey, BloodKey };

        /// <summary>The key of the first unbroken oath worn in a passive slot, or null if none is worn.</summary>
        internal static string Active()
        {
            var manager = StaticInstance<GameManager>.Instance;
            Dictionary<InventorySlot, InventoryItem> equipped
                = manager != null && manager.EquipmentManager != null ? manager.EquipmentManager.EquippedItems : null;
            if (equipped == null) return null;
            // Slots are searched from the first passive slot on. With several oaths worn, the
            // earliest one wins, and broken oaths are skipped.
            for (int i = 0; i < PassiveSlots.Length; i++)
            {
                InventoryItem passive;
                if (!equipped.TryGetValue(PassiveSlots[i], out passive) || passive == null || passive.IsBroken) continue;
                string key = SpellContent.ItemKeyOf(passive.itemDefinition);
                if (key != null && Array.IndexOf(Keys, key) >= 0) return key;
            }
            return null;
        }

        /// <summary>The row an oath belongs to, or null for a key that is not an oath.</summary>
        internal static string RowOf(string oathKey)
        {
            // Two row names differ from their key's suffix: suture is "stitch" and blood is
            // "bloodrite".
            if (oathKey == CatalystKey) return "catalyst";
            if (oathKey == VigilKey) return "vigil";
            if (oathKey == SutureKey) return "stitch";
            if (oathKey == BloodKey) return "bloodrite";
            if (oathKey == NailKey) return "nail";
            return null;
        }

        private static readonly InventorySlot[] PassiveSlots =
        {
            InventorySlot.PASSIVE_1, InventorySlot.PASSIVE_2,
            InventorySlot.PASSIVE_3, InventorySlot.PASSIVE_4
        };
    }

    /// <summary>
    /// Martyr's beads: a passive item that, worn in a passive slot, is consumed to save
    /// the player from a fatal blow, leaving one health and a short invulnerability, and
    /// casts the last rite.
    /// </summary>
    internal static class MartyrBeads
    {
        internal const string Key = "branedor.sulfur.unholy_rites:martyr_beads";

        /// <summary>4-second invulnerability window.</summary>
        internal const float UntouchableSeconds = 4f;

        private static InventoryItem Worn()
        {
            var manager = StaticInstance<GameManager>.Instance;
            Dictionary<InventorySlot, InventoryItem> equipped
                = manager != null && manager.EquipmentManager != null ? manager.EquipmentManager.EquippedItems : null;
            if (equipped == null) return null;
            for (int i = 0; i < PassiveSlots.Length; i++)
            {
                InventoryItem passive;
                if (!equipped.TryGetValue(PassiveSlots[i], out passive) || passive == null) continue;
                if (SpellContent.ItemKeyOf(passive.itemDefinition) == Key) return passive;
            }
            return null;
        }

        /// <summary>
        /// On a hit that would have killed the player: if the beads are worn, spend them.
        /// <b>False</b> - so the caller lets the hit through - when the player is immune
        /// already, or wears no beads.
        /// </summary>
        internal static bool TryRescue(Unit player)
        {
            if (player == null || player.Stats == null)
                return false;
            float immune;
            if (player.Stats.TryGetAttribute(EntityAttributes.IS_IMMUNE_TO_EFFECT, out immune) && immune > 0f)
                return false;
            InventoryItem beads = Worn();
            if (beads == null)
                return false;

            // Health is set before the beads are consumed and the rite is cast, so a failure later
            // on still leaves the player alive.
            player.Stats.SetStatus(EntityAttributes.Health, 1f, false);
            player.Stats.SetStatus(EntityAttributes.ATTR_CULLING_AGE, 0f, false);
            player.Stats.SetStatus(EntityAttributes.ATTR_COMBUST_DAMAGE, 0f, false);
            player.Stats.SetStatus(EntityAttributes.ATTR_HIT_EFFECT_CHANCE_CONTAGION_REMOVE, 0f, false);
            player.SetInvulnerableForDuration(UntouchableSeconds);
            beads.GetConsumedByExternalFactor(player.gameObject);

            // A rite that fails or throws is only logged. The beads are already spent, and the
            // rescue still stands.
            bool cast = false;
            try
            {
                cast = Plugin.Session != null && Plugin.Session.CastLastRites();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Martyr's beads: the last rite failed: " + e.Message);
            }
            Plugin.Log.LogInfo("Martyr's beads: a fatal blow left one health; the last rite " + (cast ? "was cast" : "was not cast") + ".");
            return true;
        }

        private static readonly InventorySlot[] PassiveSlots =
        {
            InventorySlot.PASSIVE_1, InventorySlot.PASSIVE_2,
            InventorySlot.PASSIVE_3, InventorySlot.PASSIVE_4
        };
    }

    /// <summary>
    /// The penitent robe: worn in the chest slot, a hostile blow that reaches health is
    /// turned into mana for the drawn staff, limited by a banked allowance and a cap per level.
    /// </summary>
    internal static class PenitentRobe
    {
        internal const string Key = "branedor.sulfur.unholy_rites:penitent_robe";

        /// <summary>Mana given for each point of health taken.</summary>
        internal const float ManaPerHealth = 2f;

        /// <summary>How many seconds of allowance can be banked between blows.</summary>
        internal const float BankSeconds = 4f;

        /// <summary>The most mana one level can give, as a multiple of the staff's capacity.</summary>
        internal const float LevelCeiling = 3f;

        private static float _allowance;
        private static float _allowanceAt;
        private static float _givenThisLevel;
        private static long _level = long.MinValue;
        private static int _reported;

        internal static bool Worn()
        {
            var manager = StaticInstance<GameManager>.Instance;
            InventoryItem chest;
            if (manager == null || manager.EquipmentManager == null || !manager.EquipmentManager.EquippedItems.TryGetValue(InventorySlot.Chest, out chest)
                || chest == null || chest.IsBroken)
                return false;
            return SpellContent.ItemKeyOf(chest.itemDefinition) == Key;
        }

        /// <summary>The player took damage from a hostile unit; gives the drawn staff mana for it.</summary>
        internal static void OnStruck(Unit player, float taken, in DamageSourceData source, float now)
        {
            if (taken <= 0f || float.IsNaN(taken)) return;
            if (!Worn()) return;
            // Only direct hits count: damage carried by a status effect, and sword damage, give
            // nothing. A blow with no attacking unit still counts.
            if (source.sourceEffect != default(EntityAttributes)) return;
            if (source.damageType == DamageTypes.SwordDamage) return;
            Unit attacker = source.sourceUnit;
            if (attacker != null && (attacker == player || attacker.isPlayer
                || !attacker.IsHostileTo(FactionIds.Player))) return;
            InventoryItem staff = HeldStaff.Item;
            if (staff == null) return;

            // The level is told apart by seed and level index, with the index in the top 16 bits.
            // A change of either resets the per-level total. The starting value makes the first
            // blow always reset it.
            long level = CurrentLevel();
            if (level != _level)
            {
                _level = level;
                _givenThisLevel = 0f;
            }

            // Gather the allowance since the last hit, before spending any of it.
            _allowance = Mathf.Min(_allowance + (now - _allowanceAt) * 30f, BankSeconds * 30f);
            _allowanceAt = now;

            ManaPool pool = StaffMana.For(staff, now);
            // With a capacity of 100, one level can give at most 300. If the capacity has shrunk
            // below what was already given, the room is negative and nothing is given.
            float room = pool.Capacity * LevelCeiling - _givenThisLevel;
            float price = taken * ManaPerHealth;
            // A blow taking 20 health is priced at 40. With 45 banked and room to spare, 40 is
            // given and 5 remains banked.
            float given = Mathf.Min(price, Mathf.Min(_allowance, room));
            if (given <= 0f) return;
            _allowance -= given;
            _givenThisLevel += given;
            pool.Add(given);

            // Only the first three gifts are logged, counted across every level.
            if (_reported < 3)
            {
                _reported++;
                Plugin.Log.LogInfo(string.Format(
                    "Penitent robe: a blow took {0:0.#} health and gave {1:0.#} mana ({2:0}/{3:0}).",
                    taken, given, pool.Current, pool.Capacity));
            }
        }

        private static long CurrentLevel()
        {
            var manager = StaticInstance<GameManager>.Instance;
            return manager != null ? manager.currentSeed ^ ((long)manager.currentLevelIndex << 48) : 0L;
        }
    }

    /// <summary>
    /// Adds to the primary description box, when the hovered item is a spell scroll,
    /// what inscribing that spell would change on the carried staff.
    /// </summary>
    [HarmonyPatch(typeof(ItemDescription), "Setup", new[] { typeof(InventoryItem) })]
    internal static class ScrollPreviewPatch
    {
        private static readonly InventorySlot[] WeaponSlots = { InventorySlot.UNDEFINED1, InventorySlot.UNDEFINED2 };

        /// <summary>
        /// <c>AddDescriptionText</c>, found by name on first use.
        /// </summary>
        private static System.Reflection.MethodInfo _addText;
        private static bool _resolved;

        // Runs after Setup, only on the primary box. Any exception is logged so the game's own
        // description still shows.
        private static void Postfix(ItemDescription __instance, InventoryItem inventoryItem)
        {
            try
            {
                if (__instance == null || !__instance.isPrimary || inventoryItem == null) return;

                SpellDefinition spell = SpellOf(inventoryItem.itemDefinition);
                if (spell == null) return;
                InventoryItem staff = CarriedStaff();
                if (staff == null) return;

                string text = Preview(staff, spell);
                if (text == null) return;

                // Looked up once. If the method is not found, previews are never added and the
                // lookup is not retried.
                if (!_resolved)
                {
                    _resolved = true;
                    _addText = AccessTools.Method(typeof(ItemDescription), "AddDescriptionText", new[] { typeof(string), typeof(int).MakeByRefType() });
                }
                if (_addText == null) return;
                // Boxed because the second parameter is by reference. Whatever the method writes
                // back goes into the argument array and is not read.
                object index = 999;
                _addText.Invoke(__instance, new object[] { text, index });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("A scroll's preview was not shown: " + e.Message);
            }
        }

        private static string Preview(InventoryItem staff, SpellDefinition spell)
        {
            string name = staff.itemDefinition.LocalizedDisplayName;
            // A staff whose slots are all filled only gets the grey notice, and nothing is
            // compiled.
            if (staff.enchantments.Count >= StaffDefinitions.Of(staff).Slots)
                return "<color=#A0A0A0>" + string.Format(SpellText.Get("preview.full", "{0} has no room for another spell"), name) + "</color>";

            SpellSegments now = StaffProgram.For(staff);
            SpellSegments after = StaffProgram.CompileWith(staff, spell);
            if (now == null || after == null) return null;

            float cost = StaffProgram.TotalCost(now);
            float costAfter = StaffProgram.TotalCost(after);
            float chant = StaffProgram.ChantOf(now);
            float chantAfter = StaffProgram.ChantOf(after);
            // Values are shown to one decimal, so a smaller change would print as, for example, 2
            // → 2, and is treated as none.
            bool chantChanges = Math.Abs(chantAfter - chant) > 0.05f;

            var lines = new List<string>(2);
            if (Math.Abs(costAfter - cost) > 0.05f || chantChanges)
            {
                var line = string.Format(SpellText.Get("preview.cost", "On {0}: mana {1} → {2}"), name, Number(cost), Number(costAfter));
                if (chantChanges)
                    line += string.Format(SpellText.Get("preview.chant", ", chant {0}s → {1}s"), Number(chant), Number(chantAfter));
                lines.Add(line);
            }
            bool same;
            if (StaffProgram.SameEffect(now, after, out same))
            {
                // Payload and segment spells do nothing alone until others follow them, so they
                // get the waiting hint instead of the idle reason.
                bool carrier = spell.Category == SpellCategory.Payload || spell.Category == SpellCategory.Segment;
                lines.Add(carrier
                    ? string.Format(SpellText.Get("preview.waits", "On {0} nothing follows it yet: inscribe it, then the spells it should carry"), name)
                    : string.Format(SpellText.Get("preview.idle", "Inscribed there it would do nothing: {0}"), StaffProgram.IdleReason(spell, same)));
            }

            // Null when there is neither a cost line nor an effect line, so nothing is added to
            // the box.
            return lines.Count != 0 ? "<color=#A0A0A0>" + string.Join("<br>", lines) + "</color>" : null;
        }

        private static string Number(float value)
        {
            // Invariant culture keeps the decimal point a dot in every locale.
            return value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static SpellDefinition SpellOf(ItemDefinition item)
        {
            string key = item != null ? SpellContent.ItemKeyOf(item) : null;
            // The spell key is what follows ":scroll_": "abc:scroll_xyz" gives "xyz". Items
            // without that marker are not scrolls.
            int prefix = key != null ? key.IndexOf(":scroll_", StringComparison.Ordinal) : -1;
            if (prefix < 0) return null;
            SpellDefinition spell;
            return ContentBootstrap.Catalog.TryGet(new SpellKey(key.Substring(prefix + ":scroll_".Length)), out spell) ? spell : null;
        }

        /// <summary>The staff the player has drawn, or else the first staff in a weapon slot.</summary>
        private static InventoryItem CarriedStaff()
        {
            // The drawn staff comes first. Otherwise the first weapon slot is tried, then the
            // second.
            InventoryItem drawn = HeldStaff.Item;
            if (drawn != null) return drawn;
            var manager = StaticInstance<GameManager>.Instance;
            Dictionary<InventorySlot, InventoryItem> equipped
                = manager != null && manager.EquipmentManager != null ? manager.EquipmentManager.EquippedItems : null;
            if (equipped == null) return null;
            for (int i = 0; i < WeaponSlots.Length; i++)
            {
                InventoryItem item;
                if (equipped.TryGetValue(WeaponSlots[i], out item) && item != null && SpellContent.IsStaff(item.itemDefinition))
                    return item;
            }
            return null;
        }
    }
}
