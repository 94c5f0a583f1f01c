using System.Linq;
using System.Text.RegularExpressions;
using PerfectRandom.Sulfur.Core.DevTools;
using UnholyRites.Content;
using UnholyRites.Example;
using UnholyRites.Rendering;
using UnityEngine;
using Xunit;
using static UnholyRites.Tests.HostJobsTests;

namespace UnholyRites.Tests
{
    /// <summary>The plug-in's patches on the game's own methods, called as the game calls them, through the example host.</summary>
    public class GamePatchTests
    {
        [Fact]
        public void AHeldStaffShowsTheCrosshairIsPricedOnItsChambersAndTakesNoCaliberMod()
        {
            var (host, log) = Start();
            using (host)
            {
                Assert.Contains("crosshair off", Printed(host, log, "give Weapon_FlickerZip", "draw UNDEFINED1", "frames 1", "status"));
                Assert.Contains("crosshair on", Printed(host, log, "give staff UNDEFINED2", "draw UNDEFINED2", "frames 1", "status"));

                // 2000 for the staff, three quarters of 800 for the chamber, nothing for the insurance.
                string shop = Printed(host, log, "fit UNDEFINED2 Attachment_Insurance", "fit UNDEFINED2 chamber_cell",
                    "price UNDEFINED2", "price UNDEFINED1", "fit UNDEFINED2 CaliberMod_Default", "fit UNDEFINED1 CaliberMod_Default");
                Assert.Contains("price of " + Host.PluginGuid + ":staff: 2600", shop);
                Assert.Contains("price of Weapon_FlickerZip: 100", shop);
                Assert.Equal("CaliberMod_Default does not fit " + Host.PluginGuid + ":staff.", shop.Split('\n').Single(l => l.Contains("does not fit")));
            }
        }

        [Fact]
        public void TheRerollBenchKeepsOutSpellScrollsTheSpawnMenuListsTheModsItemsAndAnOpenPanelHoldsTheCamera()
        {
            var (host, log) = Start(cheats: true);
            using (host)
            {
                // The oil slot refuses the scroll, which the other slot takes; the reroll leaves it out.
                string scroll = Host.PluginGuid + ":scroll_fireball";
                Run(host, "give scroll_fireball");
                Assert.Contains("bench: " + scroll + " in the any slot, Enchantment_Fire in the oil slot; reroll Enchantment_Fire, confirm on",
                    Printed(host, log, "bench UNDEFINED1 Enchantment_Fire"));
                Assert.Contains("bench: " + scroll + " in the any slot, " + Host.PluginGuid + ":scroll_frostbolt refused; reroll nothing, confirm off",
                    Printed(host, log, "bench UNDEFINED1 scroll_frostbolt"));

                Assert.Contains("Unholy Rites " + SpellContent.SpawnableItems.Count, Printed(host, log, "menu"));
                Assert.Equal(SpellContent.SpawnableItems.Select(i => i.id).OrderBy(i => i.ToString()),
                    Object.FindAnyObjectByType<DevToolsManager>().itemListsByCategory["Unholy Rites"].Keys.OrderBy(i => i.ToString()));

                // The spell workbench takes the mouse: the camera does not turn until it closes.
                Assert.Contains("view yaw 0 pitch 0,", Printed(host, log, "set Developer/DeveloperMode true", "frames 1", "hold P 1", "mouse 5 3", "status"));
                Assert.Contains("view yaw 5 pitch 3,", Printed(host, log, "frames 1", "hold P 1", "mouse 5 3", "status"));
                Run(host, "load", "frames 1");
            }
        }

        [Fact]
        public void TheRenderPassDrawsTheProbeAndTheLiveSpells()
        {
            var (host, log) = Start(cheats: true);
            using (host)
            {
                // Each pattern's own look, whatever an earlier host left chosen; then J once round every look: the fifth
                // is the game's projectile material, which the stand-in backend draws, and the sixth the custom one again.
                Run(host, "set Developer/DeveloperMode true", "frames 1");
                for (int i = 0; i < 11 && VoxelLooks.Override != null; i++) Run(host, "hold J 1", "frames 1");
                int at = log.ToString().Length;
                for (int i = 0; i < 11; i++) Run(host, "hold J 1", "frames 1");
                foreach (string step in new[]
                {
                    "Render 5/10: the game's own projectile material", "Voxel backend is now 'standin' — configuration asked for 'standin'.",
                    "Render 6/10", "Voxel backend is now 'custom' — configuration asked for 'custom'.", "Render 0/10: per spell",
                })
                {
                    at = log.ToString().IndexOf(step, at, System.StringComparison.Ordinal);
                    Assert.True(at >= 0, step);
                }
                Run(host, "load", "frames 1");

                Run(host, "set RenderProbe/InstanceCount 5000", "frames 130");
                Assert.Single(Regex.Matches(log.ToString(),
                    @"Render probe \[custom\]: 5000 instances \| frame 16\.67 ms \(60 fps\) \| fill \d+\.\d\d ms \| upload \d+\.\d\d ms"));
                Run(host, "set RenderProbe/InstanceCount 0");

                // While a sigil is chanted, its converging vortex (the default look) and the sigil (the inscribed look, drawn
                // from where the first ends) are live: the custom backend draws both ranges, which the stand-in could not.
                Run(host, "give staff", "inscribe UNDEFINED1 sigil", "draw UNDEFINED1", "look 0 0 8", "frames 1", "fire 10");
                Assert.Contains("Voxel backend 'custom' ready", log.ToString());
                Assert.DoesNotContain("was asked to draw from offset", log.ToString());
            }
        }
    }
}
