/*
 * Tests for the plug-in's content: items and enchantments declared and built, recipes, loot and
 * shop gates, the first-staff starter spell, first-time hints and localized texts. Each test
 * starts an example host with the shared Start helper and drives it with text events through Run
 * and Printed, which come from HostJobsTests. Assertions read the log the host writes to, the
 * game's databases and the active save. Fresh covers the one scenario that must see start-up from
 * scratch. It runs the test assembly again as a separate dotnet program, whose Main invokes an
 * Isolated method by name and prints its result after a marker line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Branedor.Sulfur.ContentLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using UnholyRites.Content;
using UnholyRites.Example;
using UnholyRites.Localization;
using Xunit;
using static UnholyRites.Tests.HostJobsTests;

namespace UnholyRites.Tests
{
    /// <summary>The content jobs: declaring and building, loot and shops, the first staff, the hints, the texts.</summary>
    public class ContentTests
    {
        /// <summary>
        /// Prefix of every content key. TryGetItem lookups join it to a short name, and ModItems
        /// finds the mod's items in printed text by it.
        /// </summary>
        private const string Ns = "branedor.sulfur.unholy_rites:";

        [Fact]
        public void ContentIsDeclaredInAwakeAndBuiltWhenASaveLoads()
        {
            // Runs Isolated.FirstStart in a child process, so the game, library and plug-in start
            // anew and the start-up lines are logged as on a first launch.
            string log = Fresh.Run(nameof(Isolated.FirstStart));
            int declared = log.IndexOf("Spell content declared: 55 items, 28 enchantments, 25 recipes.", StringComparison.Ordinal);
            Assert.True(declared >= 0, log);
            // If "Manifest sealed" were missing, IndexOf would give -1 and this would fail, so the
            // check proves the declaration comes before sealing.
            Assert.True(declared < log.IndexOf("Manifest sealed", StringComparison.Ordinal));
            Assert.Contains("Spell content ready: 55 of 55 items, 28 of 28 enchantments.", log);
            Assert.Contains("Region pages: 8 of 8 teach their recipe.", log);

            using (Start().host)
            {
                // Each built item is a copy in the game's database under an id of its own; the donors are untouched.
                Assert.Equal(55, SpellContent.SpawnableItems.Count);
                // Each spawnable item must be the very object the database returns for its id, and
                // the manifest must map that id back to the item's name.
                foreach (ItemDefinition item in SpellContent.SpawnableItems)
                {
                    Assert.Same(item, AssetAccess.GetAsset(item.id));
                    Assert.True(ContentManifest.TryGetKey(item.id, out string key) && key == item.name);
                }
                // The donor keeps its own display name, so building the copies did not write into
                // it.
                Assert.Equal("MolotovCocktail", AssetAccess.GetAsset(ItemIds.Weapon_MolotovCocktail).displayName);
                Assert.True(SpellContent.TryGetItem(Ns + "scroll_raise", out ItemDefinition raise));
                // A scroll's enchantment must resolve back to one of the plug-in's spells.
                Assert.True(SpellContent.TryGetSpell(raise.enchantment, out _));

                // The icons beside the plug-in were read in.
                Assert.Equal("rune_raise", raise.artwork.name);
                Assert.True(SpellContent.TryGetItem(Ns + "vial_venom", out ItemDefinition vial) && vial.artwork.name == "vial_venom");
            }
        }

        [Fact]
        public void RecipesAreListedAtTheirStationsAndAPageTeachesItsRecipeWhenUsed()
        {
            using (Host host = Start().host)
            {
                // The two recipes start apart: lightning is known at the transmutation station
                // from the start, while raise is not until its page is used.
                RecipeDatabase crafting = AsyncAssetLoading.Instance.recipeDatabase;
                RecipeData raise = null, lightning = null;
                Assert.True(ContentManifest.TryGetRecipe(ScrollTiers.RecipeKey("raise"), ref raise));
                Assert.True(ContentManifest.TryGetRecipe(ScrollTiers.RecipeKey("lightning"), ref lightning));
                Assert.Contains(lightning, crafting.KnownAt(RecipeData.Types.transmutation));
                Assert.DoesNotContain(raise, crafting.KnownAt(RecipeData.Types.transmutation));
                // Only the mod's decoction recipes are counted, picked out by whether their
                // created item has a manifest key.
                Assert.Equal(3, crafting.KnownAt(RecipeData.Types.decoction).Count(r => ContentManifest.TryGetKey(r.createsItem, out _)));

                SpellContent.TryGetItem(Ns + "page_raise", out ItemDefinition page);
                // Consuming the page is what teaches the recipe.
                new InventoryItem(page).Consume();
                Assert.Contains(raise, crafting.KnownAt(RecipeData.Types.transmutation));

                // Learned in this save only.
                Run(host, "load");
                // The load event starts another save, and the recipe it taught is gone there.
                Assert.DoesNotContain(raise, crafting.KnownAt(RecipeData.Types.transmutation));
            }
        }

        [Fact]
        public void LootAndShopsFollowTheirGatesAndANamedUnitPaysItsScroll()
        {
            var (host, log) = Start();
            using (host)
            {
                // A fixed seed makes the loot and restock draws repeat from run to run, so
                // absences over many draws are not luck.
                UnityEngine.Random.InitState(7);

                // No staff drawn yet: no scroll drops and only the ungated staff is sold.
                Assert.DoesNotContain("scroll_", Printed(host, log, "loot Act_01_Sewers 200"));
                Assert.DoesNotContain("page_", Printed(host, log, "loot Act_01_Dungeon 2000"));
                // Before any staff is drawn, FexShuen's restock holds only the staff, and
                // BlondMagus sells none of the mod's items.
                Assert.Equal(new[] { Ns + "staff" }, ModItems(Printed(host, log, "restock FexShuen 30")));
                Assert.Empty(ModItems(Printed(host, log, "restock BlondMagus 30")));

                // Lucia pays her raise scroll all the same: shot down, she leaves it on the floor.
                Run(host, "spawn BlackGuildLucia 0 0 5", "give Weapon_FlickerZip", "draw UNDEFINED1", "ammo 50", "reload", "look 0 1 5");
                // At most ten bursts, stopping as soon as she dies; the status event then lists
                // the pickups lying on the floor.
                for (int shot = 0; shot < 10 && host.Units[0].IsAlive; shot++)
                {
                    Run(host, "fire 1", "frames 5");
                }
                Assert.Contains("pickup " + Ns + "scroll_raise at ", Printed(host, log, "status"));

                // Drawing a staff opens the gates. The expected first-tier scroll keys and the
                // drawn ones are both sorted, so their order in the draw does not matter.
                Run(host, "give staff", "draw UNDEFINED1", "frames 1");
                // Global is every table that holds the game's own scrolls: not the shanty's.
                Assert.Equal(ScrollTiers.FirstTier.Select(SpellContent.ScrollKey).OrderBy(k => k),
                    ModItems(Printed(host, log, "loot Act_01_Sewers 200")).Where(k => k.Contains("scroll_")).OrderBy(k => k));
                // The shanty's table holds none of the game's scrolls, so the gate adds none
                // there.
                Assert.DoesNotContain("scroll_", Printed(host, log, "loot Act_01_Shanty 200"));
                Assert.Contains(Ns + "page_raise", Printed(host, log, "loot Act_01_Dungeon 2000"));
                Assert.Contains(Ns + "scroll_fireball", Printed(host, log, "restock FexShuen 40"));
                string magusStock = Printed(host, log, "restock BlondMagus 80");
                Assert.Contains(Ns + "twinstaff x80", magusStock);
                Assert.Contains(Ns + "martyr_beads", magusStock);

                // A learned page stays out of the draws.
                SpellContent.TryGetItem(Ns + "page_raise", out ItemDefinition page);
                // Once the page is learned, it drops out of the dungeon draws.
                new InventoryItem(page).Consume();
                Assert.DoesNotContain(Ns + "page_raise", Printed(host, log, "loot Act_01_Dungeon 2000"));

                // Another save has drawn no staff yet.
                Run(host, "load");
                // The save loaded here has no staff drawn, so the scroll gate is shut again.
                Assert.DoesNotContain("scroll_", Printed(host, log, "loot Act_01_Sewers 200"));
            }
        }

        [Fact]
        public void TheFirstStaffDrawnInASaveSetsItsCheckpointAndGetsTheStarterSpellOnce()
        {
            var (host, log) = Start();
            using (host)
            {
                // The order is staff in UNDEFINED1, then the longstaff, then UNDEFINED1 again:
                // only the very first draw gets the starter spell.
                Run(host, "give staff", "give longstaff UNDEFINED2", "draw UNDEFINED1", "frames 1", "draw UNDEFINED2", "frames 1",
                    "draw UNDEFINED1", "frames 1");
                Assert.True(SulfurSaveState.active.CHECKPOINTS_REACHED[Acquisition.StaffDrawnCheckpoint]);
                Assert.Equal("fireball", Spells(host, InventorySlot.UNDEFINED1));
                // Spells joins an empty list, so "" means the longstaff got nothing.
                Assert.Equal("", Spells(host, InventorySlot.UNDEFINED2));
                // A single log line shows the spell was inscribed once, not on the repeated draw.
                Assert.Single(Lines(log, "First staff in this save: a fireball was inscribed on it."));

                // After loading, the first staff drawn in that save is the one in UNDEFINED2, so
                // it gets the fireball. The log then has one first-staff line per save, two in
                // all.
                Run(host, "load", "draw UNDEFINED2", "frames 1");
                Assert.Equal("fireball", Spells(host, InventorySlot.UNDEFINED2));
                Assert.Equal(2, Lines(log, "First staff drawn in this save").Count());
            }
        }

        [Fact]
        public void FirstTimeHintsShowOncePerSaveInTheLanguageLoadedAtStart()
        {
            // As in a new process, the plug-in's terms come with the first run of the game's language routine.
            HarmonyLib.AccessTools.Field(typeof(Patches.LanguageSourcesLoadedPatch), "_fired").SetValue(null, false);
            // Start runs after the _fired flag is reset, so the host's first language load runs
            // the patch again and brings in the plug-in's terms.
            var (host, log) = Start();
            using (host)
            {
                // Without a staff, opening the inventory shows no hint.
                Assert.DoesNotContain("Dialog: ", Printed(host, log, "inventory open"));

                // The inventory is opened twice and two spells are inscribed, yet only two dialogs
                // appear: each hint shows once.
                string shown = Printed(host, log, "give staff", "inventory open", "inventory close", "inventory open",
                    "inscribe UNDEFINED1 fireball", "give longstaff UNDEFINED2", "inscribe UNDEFINED2 venom");
                Assert.Equal(2, Regex.Matches(shown, "Dialog: ").Count);
                Assert.Contains("Dialog: " + SpellTerms.StaffHint.English, shown);
                Assert.Contains("Dialog: " + SpellTerms.OrderHint.English, shown);
                // The save records the hint keys in the order they were shown.
                Assert.Equal(new[] { FirstTimeHints.StaffKey, FirstTimeHints.OrderKey }, SulfurSaveState.active.INFORMATION_DIALOGS_SHOWN);

                // A freshly loaded save has shown no hints, so the staff hint appears again.
                Assert.Contains("Dialog: " + SpellTerms.StaffHint.English, Printed(host, log, "load", "inventory open"));
            }
        }

        [Fact]
        public void EveryItemAndEnchantmentShowsItsTextsInTheGamesLanguage()
        {
            var (host, _) = Start();
            using (host)
            {
                var shown = new Dictionary<string, List<string>>();
                // English comes last, so the host is left in English for the checks below. Every
                // pass builds its list in the same order, so index i is the same text in each
                // language.
                foreach (string language in new[] { "zh-CN", "zh-TW", "en" })
                {
                    Run(host, "language " + language);
                    shown[language] = SpellContent.SpawnableItems.SelectMany(i => new[] { i.LocalizedDisplayName, i.LocalizedDescription })
                        .Concat(SpellContent.SpawnableItems.Where(i => i.enchantment != null).Select(i => i.enchantment.LocalizedName)).ToList();
                }
                // 55 items give a name and a description each (110 texts), plus 28 enchantment
                // names, for 138. So exactly 28 of the items carry an enchantment.
                Assert.Equal(55 * 2 + 28, shown["en"].Count);
                Assert.All(shown["en"], t => Assert.False(string.IsNullOrEmpty(t)));
                for (int i = 0; i < shown["en"].Count; i++)
                {
                    // Every text, item by item, must differ between English and each Chinese
                    // variant.
                    Assert.NotEqual(shown["en"][i], shown["zh-CN"][i]);
                    Assert.NotEqual(shown["en"][i], shown["zh-TW"][i]);
                }

                // The English text wins over the one the builder set: the staff's description carries its edit hint.
                SpellContent.TryGetItem(Ns + "staff", out ItemDefinition staff);
                // The plain description field must end with the staff's edit hint.
                Assert.EndsWith(UnholyRites.Localization.SpellTerms.StaffEditHint.English, staff.description);

                // A trigger's scroll is labelled as a trigger, a base spell's as a base spell.
                SpellContent.TryGetItem(Ns + "scroll_onhit", out ItemDefinition onHit);
                SpellContent.TryGetItem(Ns + "scroll_fireball", out ItemDefinition fireball);
                Assert.Contains(UnholyRites.Localization.SpellTerms.CategoryPayload.English, onHit.description);
                Assert.Contains(UnholyRites.Localization.SpellTerms.CategoryProjectile.English, fireball.description);
            }
        }

        /// <summary>The mod's items a loot or restock event printed, each once.</summary>
        private static IEnumerable<string> ModItems(string printed)
            => Regex.Matches(printed, Regex.Escape(Ns) + @"\w+").Select(m => m.Value).Distinct();

        /// <summary>
        /// Maps each enchantment on the equipped item to its spell key, with "?" for one that is
        /// not a spell, and joins them with commas. An item with no enchantments gives "".
        /// </summary>
        private static string Spells(Host host, InventorySlot slot)
            => string.Join(",", host.Equipment.EquippedItems[slot].enchantments.Select(e => SpellContent.TryGetSpell(e, out var k) ? k.Value : "?"));

        /// <summary>
        /// Splits on '\n' only, so a line may keep a trailing '\r'; Contains still matches.
        /// </summary>
        private static IEnumerable<string> Lines(StringWriter log, string text)
            => log.ToString().Split('\n').Where(l => l.Contains(text));
    }

    /// <summary>Scenarios that need the game, the library and the plug-in to start anew, each run in a fresh process.</summary>
    public static class Isolated
    {
        /// <summary>
        /// Builds a host and disposes it at once, returning everything it logged on the way.
        /// </summary>
        public static string FirstStart()
        {
            var log = new StringWriter();
            new Host(log).Dispose();
            return log.ToString();
        }
    }

    /// <summary>Runs an <see cref="Isolated"/> scenario in a process of its own, as the program starts: the test assembly's entry point.</summary>
    internal static class Fresh
    {
        /// <summary>
        /// Main writes this marker just before the scenario's result, so anything the child printed
        /// earlier can be cut off.
        /// </summary>
        private const string Mark = "\n=== result ===\n";

        /// <summary>The dotnet host running the tests, to start other processes with.</summary>
        internal static readonly string Dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";

        /// <summary>
        /// Starts the dotnet host with the test assembly's path as the program to run and the
        /// scenario name as its argument, which Main receives as args[0]. Dotnet reuses the running
        /// host's path when this process is dotnet, and otherwise relies on "dotnet" being found on
        /// the path.
        /// </summary>
        internal static string Run(string scenario)
        {
            var start = new ProcessStartInfo(Dotnet) { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(typeof(Fresh).Assembly.Location);
            start.ArgumentList.Add(scenario);
            using (Process process = Process.Start(start))
            {
                // The whole output is read before WaitForExit, so a child that fills the pipe is
                // not left blocked while this process waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                int mark = output.LastIndexOf(Mark, StringComparison.Ordinal);
                // The last marker is used. Without one, for example when the child failed, the
                // whole output is returned and shows up in the assertion message.
                return mark < 0 ? output : output.Substring(mark + Mark.Length);
            }
        }

        private static void Main(string[] args)
        {
            // Finds the public static method named by args[0] on Isolated, calls it with no
            // arguments, and writes the marker and its result to standard output.
            Console.Out.Write(Mark + typeof(Isolated).GetMethod(args[0]).Invoke(null, null));
        }
    }
}
