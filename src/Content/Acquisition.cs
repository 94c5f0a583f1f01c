using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.DataStorage;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using Branedor.Sulfur.ContentLib;
using UnholyRites.Staves;
using UnityEngine;

namespace UnholyRites.Content
{
    /// <summary>
    /// How the player meets spells, and what it costs.
    ///
    /// <para>Scrolls drop only once a staff has been drawn. Before that, only the shops teach.</para>
    /// </summary>
    internal static class Acquisition
    {
        /// <summary>
        /// Set the first time a staff is drawn in this save; gates scroll drops and most shop entries.
        /// </summary>
        internal const string StaffDrawnCheckpoint = "branedor.sulfur.unholy_rites:staff_drawn";

        /// <summary>
        /// Whether this save was handed a first spell. Written once.
        /// </summary>
        internal const string StarterSpellCheckpoint = "branedor.sulfur.unholy_rites:starter_spell";

        // The first spell.
        internal const string StarterSpell = "fireball";

        /// <summary>
        /// The first-tier scrolls' loot weight.
        /// </summary>
        internal const int FirstTierScrollLootWeight = 19;

        // Vendor ids.
        internal const string FexShuen = "FexShuen";
        internal const string BlondMagus = "BlondMagus";

        internal const int FexScrollWeight = 40;
        internal const int MagusGearWeight = 1;

        private const int FexGearWeight = 10;

        // Chance that a single-element goblin wizard leaves its element's scroll.
        internal const float GoblinMageScrollChance = 0.2f;

        /// <summary>
        /// Gates are passed as delegates and evaluated by the library later, so they follow
        /// whichever save is active at the time. Counts only entries the library accepted.
        /// </summary>
        internal static void Register()
        {
            int loot = 0;
            for (int i = 0; i < ScrollTiers.FirstTier.Length; i++)
            {
                if (ContentLoot.AddToLoot(SpellContent.ScrollKey(ScrollTiers.FirstTier[i]),
                    LootTableKind.Global, FirstTierScrollLootWeight, HasDrawnStaff))
                {
                    loot++;
                }
            }

            int pages = RecipePages.Register(HasDrawnStaff);

            int vendor = 0;

            // ------- Fex Shuen: the staff to anyone, the first-tier scrolls once a staff is drawn ---------
            vendor += ContentLoot.AddToShop("branedor.sulfur.unholy_rites:staff", FexShuen, 0, true, null) ? 1 : 0;
            for (int i = 0; i < ScrollTiers.FirstTier.Length; i++)
            {
                vendor += ContentLoot.AddToShop(SpellContent.ScrollKey(ScrollTiers.FirstTier[i]), FexShuen,
                    FexScrollWeight, false, HasDrawnStaff) ? 1 : 0;
            }

            // ------- Blond Magus ---------
            vendor += ContentLoot.AddToShop("branedor.sulfur.unholy_rites:longstaff", BlondMagus, 0, true, HasDrawnStaff) ? 1 : 0;
            vendor += ContentLoot.AddToShop("branedor.sulfur.unholy_rites:gravekeeper", BlondMagus, 0, true, HasDrawnStaff) ? 1 : 0;
            vendor += ContentLoot.AddToShop("branedor.sulfur.unholy_rites:twinstaff", BlondMagus, 0, true, HasDrawnStaff) ? 1 : 0;

            // Blond Magus sells all of this gear at weight 1.
            vendor += AddGear(ManaChambers.Keys);
            vendor += AddGear(Oaths.Keys);
            vendor += AddGear(new[]
            {
                "branedor.sulfur.unholy_rites:sigil_stake",
                "branedor.sulfur.unholy_rites:penitent_robe",
                "branedor.sulfur.unholy_rites:martyr_beads",
            });

            // ------- Fex's gear ---------
            for (int i = 0; i < ManaChambers.Keys.Length; i++)
            {
                vendor += ContentLoot.AddToShop(ManaChambers.Keys[i], FexShuen, FexGearWeight, false, HasDrawnStaff) ? 1 : 0;
            }

            vendor += ContentLoot.AddToShop("branedor.sulfur.unholy_rites:sigil_stake", FexShuen, FexGearWeight, false, HasDrawnStaff) ? 1 : 0;

            Plugin.Log.LogInfo($"Acquisition: {loot} first-tier scrolls drop once a staff has been drawn; {pages} region pages; {vendor} vendor entries.");
        }

        private static int AddGear(string[] keys)
        {
            int n = 0;
            for (int i = 0; i < keys.Length; i++)
            {
                n += ContentLoot.AddToShop(keys[i], BlondMagus, MagusGearWeight, false, HasDrawnStaff) ? 1 : 0;
            }

            return n;
        }

        /// <summary>
        /// Drops a unit's signature scroll when it pays out its loot: Lucia always leaves the
        /// raise scroll, the single-element goblin wizards sometimes leave their element's.
        /// </summary>
        internal static void OnUnitPaidOut(Unit unit)
        {
            // Any exception is logged and swallowed here so it does not reach the caller's loot
            // payout.
            try
            {
                UnitSO def = unit != null ? unit.unitSO : null;
                if (def == null)
                {
                    return;
                }

                UnitId id = def.id;

                string key = null;
                // Lucia always drops; the goblin wizards roll below.
                if (id == UnitIds.BlackGuildLucia)
                {
                    key = "raise";
                }
                else
                {
                    key = GoblinMageScroll(id);
                    // Random.value lies in [0, 1], so any value at or above 0.2 clears the key:
                    // about one kill in five keeps it.
                    if (key != null && UnityEngine.Random.value >= GoblinMageScrollChance)
                    {
                        key = null;
                    }
                }

                ItemDefinition scroll;
                // A key whose scroll item was not built drops nothing.
                if (key == null || !SpellContent.TryGetItem(SpellContent.ScrollKey(key), out scroll))
                {
                    return;
                }

                LootManager loot = StaticInstance<LootManager>.Instance;
                if (loot == null)
                {
                    return;
                }

                // A one-entry list with weight 1 leaves the draw nothing else to pick. Raised 0.1
                // so it spawns just above the unit's position.
                loot.SpawnLootFrom(
                    new List<LootEntry> { new LootEntry { lootItem = scroll, lootWeight = 1f } },
                    unit.transform.position + Vector3.up * 0.1f,
                    false,
                    unit.currentRoom);

                Plugin.Log.LogInfo($"{def.name} left a {key} scroll.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"A unit's signature scroll was not dropped: {e.Message}");
            }
        }

        private static string GoblinMageScroll(UnitId id)
        {
            if (id == UnitIds.GoblinWizardFire)
            {
                // The fire wizard gives the starter spell, "fireball".
                return StarterSpell;
            }

            if (id == UnitIds.GoblinWizardFrost)
            {
                return "frostbolt";
            }

            if (id == UnitIds.GoblinWizardPoison)
            {
                return "venom";
            }

            if (id == UnitIds.GoblinWizardElectricity)
            {
                return "lightning";
            }

            return null;
        }

        /// <summary>
        /// Already drawn a staff. Read live rather than from a captured flag, so a reload or a
        /// second save in the same session answers for the active save.
        /// </summary>
        internal static bool HasDrawnStaff()
        {
            // With no active save this is false, which keeps scroll drops and gated shop entries
            // off.
            return SulfurSaveState.active != null && PlayerProgress.GetCheckpointReached(StaffDrawnCheckpoint);
        }

        internal static void OfferStarterSpell(InventoryItem staff)
        {
            try
            {
                ItemDefinition fireball;
                // Only a staff with no enchantments gets the spell, once per save; no active save
                // or no built fireball scroll means nothing happens.
                if (staff == null || staff.enchantments == null || staff.enchantments.Count > 0 ||
                    SulfurSaveState.active == null ||
                    PlayerProgress.GetCheckpointReached(StarterSpellCheckpoint) ||
                    !SpellContent.TryGetItem(SpellContent.ScrollKey(StarterSpell), out fireball))
                {
                    return;
                }

                staff.AddEnchantment(fireball, false);
                // Set only after AddEnchantment returns; if it throws, the checkpoint stays unset
                // and the next empty staff is tried again.
                PlayerProgress.SetCheckpointReached(StarterSpellCheckpoint, true);

                StaffProgram.Invalidate();

                Plugin.Log.LogInfo("First staff in this save: a fireball was inscribed on it.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"The starter spell was not inscribed: {e.Message}");
            }
        }

        /// <summary>
        /// Records that this save has drawn a staff. Idempotent.
        /// </summary>
        internal static void OnStaffDrawn()
        {
            try
            {
                // With no active save nothing is recorded; a second call in the same save returns
                // here.
                if (SulfurSaveState.active == null || PlayerProgress.GetCheckpointReached(StaffDrawnCheckpoint))
                {
                    return;
                }

                PlayerProgress.SetCheckpointReached(StaffDrawnCheckpoint, true);
                Plugin.Log.LogInfo("First staff drawn in this save: spell scrolls now drop.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not record the first staff drawn: {e.Message}");
            }
        }
    }
}
