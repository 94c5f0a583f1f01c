/*
 * Drives the example host through scripted console commands to check the staff's items: chambers
 * that top up mana, a worn piece that cheats death once, a robe that banks mana from blows, thrown
 * vials and stakes, and the description panel with its drag reordering. Each test starts a host
 * with Start, feeds commands through Run or Printed (both imported from HostJobsTests) and reads
 * the shared log, the alerts, the equipment and the session mana. Command order matters, because
 * each command acts on the staff that the earlier commands gave, inscribed and drew.
 */
using System.IO;
using System.Linq;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using UnholyRites.Example;
using UnholyRites.Localization;
using UnholyRites.Staves;
using Xunit;
using static UnholyRites.Tests.HostJobsTests;

namespace UnholyRites.Tests
{
    /// <summary>What the staff's items do, through the example host: chambers, worn pieces, throwables, the description panel.</summary>
    public class StaffItemTests
    {
        [Fact]
        public void ChambersRefillFromAmmunitionGunfireAndKillsAndOnlyOneFits()
        {
            var (host, log) = Start();
            using (host)
            {
                // The second fit tries another chamber on the same staff, and the log must refuse
                // it because a staff holds only one chamber.
                Run(host, "give staff", "fit UNDEFINED1 chamber_cell", "fit UNDEFINED1 chamber_rest");
                Assert.Contains("chamber_rest does not fit", log.ToString());

                // The battery pays a shortfall at 6 mana a round (a box of 10 costs 30): 40 rounds for 240; all or nothing.
                Run(host, "inscribe UNDEFINED1 meteor", "inscribe UNDEFINED1 split", "inscribe UNDEFINED1 split", "inscribe UNDEFINED1 empower",
                    "draw UNDEFINED1", "ammo 100", "look 0 30 100", "frames 1", "fire 2", "frames 30", "fire 2", "frames 30", "fire 2");
                // Second cast: 720 of 1200 was spent on the first, so 240 was short, and 40 rounds
                // paid it and left 0 mana.
                Assert.Contains("Cast: 4 effects, 720 mana, left 0/1200", log.ToString());
                // Third cast: with 0 mana the shortfall is 720, or 120 rounds, and only 60 remain,
                // so nothing is taken and the cast is refused.
                Assert.Contains("Not enough mana: need 720, have 0", log.ToString());
                // 100 rounds minus the 40 spent on the second cast leaves 60, which shows the
                // refused third cast took no ammunition.
                Assert.Equal(60, host.PlayerUnit.Stats.GetWorldResource(WorldResources.Ammunition));

                // The breech turns the 12 rounds another gun loads into mana.
                Run(host, "give staff UNDEFINED2", "fit UNDEFINED2 chamber_breech", "inscribe UNDEFINED2 meteor", "draw UNDEFINED2", "frames 30",
                    "fire 2", "give Weapon_FlickerZip UNDEFINED1", "draw UNDEFINED1", "reload", "draw UNDEFINED2", "frames 1");
                // One meteor costs 120 of 1200, and the reload adds 12 rounds × 6 = 72, so 1152 is
                // expected.
                Assert.Equal(1200f - 120f + 12 * 6f, Plugin.Session.Mana.Current);

                // The reaper takes back half the victim's health on a kill.
                Run(host, "give staff UNDEFINED2", "fit UNDEFINED2 chamber_reap", "inscribe UNDEFINED2 meteor", "draw UNDEFINED2",
                    "look 0 1 8", "spawn grunt 0 0 8", "frames 30", "fire 2", "frames 120");
                Assert.False(host.Units[0].IsAlive);
                // After the 120-mana meteor, mana stands at 1080, and the kill's 50 brings it to
                // the 1130 in the message.
                Assert.Contains("Reaping chamber: a kill gave back 50 mana (1130/1200).", log.ToString());
            }
        }

        [Fact]
        public void MartyrsBeadsSpareTheWearerOnceAndCastTheLastRite()
        {
            var (host, log) = Start();
            using (host)
            {
                Run(host, "give martyr_beads PASSIVE_2", "give staff", "inscribe UNDEFINED1 fireball", "draw UNDEFINED1", "frames 1",
                    "hurt 150", "hurt 50");
                // The 150 blow and then the fatal 50 blow leave the wearer at exactly one health,
                // not dead.
                Assert.Equal(1f, host.PlayerUnit.Stats.GetStatus(EntityAttributes.Health));
                Assert.Contains("Martyr's beads: a fatal blow left one health; the last rite was cast.", log.ToString());
                // The beads leave PASSIVE_2 once they have fired, so they can spare the wearer
                // only once.
                Assert.False(host.Equipment.EquippedItems.ContainsKey(InventorySlot.PASSIVE_2));

                // With the beads gone, a later small blow is fatal.
                Run(host, "frames 250", "hurt 5");
                Assert.False(host.PlayerUnit.IsAlive);
            }
        }

        [Fact]
        public void ThePenitentRobeTurnsDirectBlowsIntoManaUpToItsAllowance()
        {
            var (host, log) = Start();
            using (host)
            {
                Run(host, "give penitent_robe Chest", "give longstaff", "inscribe UNDEFINED1 meteor", "inscribe UNDEFINED1 split",
                    "inscribe UNDEFINED1 split", "inscribe UNDEFINED1 empower", "draw UNDEFINED1", "look 0 30 100", "frames 300", "fire 2",
                    "spawn grunt 0 0 5");
                // An enemy's blow: 80 health is worth 160 mana, but at most 4 s of 30 a second is banked.
                Run(host, "hurt 80 1");
                // The message shows the cap at work: 120 was banked rather than 160, and the
                // longstaff's maximum is 1800.
                Assert.Contains("Penitent robe: a blow took 80 health and gave 120 mana (1200/1800).", log.ToString());

                // A sword's blow gives nothing.
                Run(host, "frames 300");
                // Mana is read after the wait so that any change can come only from the blow that
                // follows.
                float before = Plugin.Session.Mana.Current;
                Run(host, "hurt 10");
                Assert.Equal(before, Plugin.Session.Mana.Current);
            }
        }

        [Fact]
        public void AThrownVialCastsItsProgramAndAThrownStakeTakesTheNextPointCast()
        {
            var (host, log) = Start();
            using (host)
            {
                // Only the first vial kind in the gadget slots is thrown.
                Run(host, "give vial_venom Gadget0", "give vial_frostbolt Gadget1", "look 0 0 6", "frames 1", "throw Gadget1");
                // Gadget1 holds a second vial kind, so throwing it raises the refusal alert, shown
                // in its English text.
                Assert.Contains(SpellTerms.VialRefused.English, host.Alerts);
                Run(host, "throw Gadget0", "frames 120");
                Assert.Contains("Sealed vial thrown: venom.", log.ToString());
                // Pools comes from HostJobsTests, and the venom vial must leave three of them.
                Assert.Equal(3, Pools().Length);
                // A thrown vial is used up and leaves its gadget slot.
                Assert.False(host.Equipment.EquippedItems.ContainsKey(InventorySlot.Gadget0));

                Run(host, "give sigil_stake Gadget2", "give staff", "inscribe UNDEFINED1 sigil", "draw UNDEFINED1", "look 0 0 10", "frames 1",
                    "throw Gadget2", "look 2 0 10", "fire 60", "frames 10");
                // The stake lands at the point the player looked at before throwing.
                Assert.Contains("Stake planted at (0.0, 0.0, 10.0).", log.ToString());
                // The cast aimed at (2, 0, 10) is still taken by the stake planted at (0, 0, 10).
                Assert.Contains("Stake took the cast.", log.ToString());
                Assert.False(host.Equipment.EquippedItems.ContainsKey(InventorySlot.Gadget2));
            }
        }

        [Fact]
        public void AScrollsDescriptionPreviewsWhatItWouldChangeOnTheStaff()
        {
            var (host, log) = Start();
            using (host)
            {
                Run(host, "give staff", "inscribe UNDEFINED1 fireball", "draw UNDEFINED1", "frames 1");
                // The preview shows how the staff's mana figure would change if frostbolt were
                // added after fireball.
                Assert.Equal("| <color=#A0A0A0>On Unholy Rite: mana 20 → 32</color>", Preview(host, log, "frostbolt"));
                Assert.Contains("On Unholy Rite nothing follows it yet", Preview(host, log, "onhit"));

                Run(host, "inscribe UNDEFINED1 next");
                // Once next is inscribed, a split placed after it would have nothing to act on, so
                // the preview says so.
                Assert.Contains("Inscribed there it would do nothing: ", Preview(host, log, "split"));

                Run(host, "inscribe UNDEFINED1 frostbolt", "inscribe UNDEFINED1 split", "inscribe UNDEFINED1 empower");
                // Five inscriptions fill all five slots, so the preview reports that there is no
                // room.
                Assert.Equal("| <color=#A0A0A0>Unholy Rite has no room for another spell</color>", Preview(host, log, "frostbolt"));
            }
        }

        [Fact]
        public void AStaffsPanelReadsItsProgramAndADraggedRowReordersIt()
        {
            var (host, log) = Start();
            using (host)
            {
                Run(host, "give staff", "inscribe UNDEFINED1 fireball", "inscribe UNDEFINED1 next", "inscribe UNDEFINED1 frostbolt",
                    "inscribe UNDEFINED1 onhit", "draw UNDEFINED1", "frames 1");
                string panel = Printed(host, log, "describe UNDEFINED1");
                // On Hit is greyed because nothing follows it in the program.
                Assert.Contains(Rows("Fireball", "Next", "Frostbolt", "<color=#7A7A7A>On Hit</color>"), panel);
                string reading = Lines(panel).Single(l => l.StartsWith("| This staff casts:"));
                // The reading line splits the program into segments, and next makes it two.
                Assert.StartsWith("| This staff casts:<br>Segment 1 of 2", reading);
                Assert.EndsWith("<color=#A0A0A0>On Hit does nothing here: it triggers nothing</color>", reading);

                // Frostbolt dragged above the first row: dimmed while held, then first in the list and in the redrawn panel.
                string dragged = Printed(host, log, "drag UNDEFINED1 3 1");
                Assert.StartsWith("held: <alpha=#70>Frostbolt\n", dragged);
                // After the reorder, Next and On Hit are greyed because nothing follows either of
                // them.
                Assert.Contains(Rows("Frostbolt", "Fireball", "<color=#7A7A7A>Next</color>", "<color=#7A7A7A>On Hit</color>"), dragged);
            }
        }

        [Fact]
        public void AStaffsFreeSlotsShowAsRowsThatDoNotMoveAndTakeNoDraggedRowPastTheInscribedOnes()
        {
            var (host, log) = Start();
            using (host)
            {
                Run(host, "give staff", "inscribe UNDEFINED1 fireball", "inscribe UNDEFINED1 frostbolt");
                // Free slots are listed as rows after the inscribed ones, three here for a
                // five-slot staff.
                Assert.Contains(Rows("Fireball", "Frostbolt", "Empty slot", "Empty slot", "Empty slot"), Printed(host, log, "describe UNDEFINED1"));

                // Dropped on the last free row, Fireball goes only to the last inscribed place; a free row is not taken up.
                Assert.Contains(Rows("Frostbolt", "Fireball", "Empty slot", "Empty slot", "Empty slot"), Printed(host, log, "drag UNDEFINED1 1 5"));
                // Row 4 is a free slot, so dragging it to row 1 is only held and changes nothing
                // in the order.
                string held = Printed(host, log, "drag UNDEFINED1 4 1");
                Assert.StartsWith("held: Empty slot\n", held);
                Assert.Contains(Rows("Frostbolt", "Fireball", "Empty slot"), held);
            }
        }

        /// <summary>The last row of the description of a spell's scroll: the preview the plug-in adds.</summary>
        private static string Preview(Host host, StringWriter log, string spell) => Lines(Printed(host, log, "hover scroll_" + spell)).Last();

        /// <summary>
        /// Empty entries are dropped, so the trailing newline that Rows and the printout end with
        /// does not become a blank last line.
        /// </summary>
        private static string[] Lines(string printed) => printed.Split('\n', System.StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Each row gets the panel's "| " prefix and ends with a newline, so Contains matches a
        /// consecutive run of whole rows.
        /// </summary>
        private static string Rows(params string[] rows) => string.Join("\n", rows.Select(r => "| " + r)) + "\n";
    }
}
