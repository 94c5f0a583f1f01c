using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Branedor.Sulfur.ContentLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.DevTools;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Gameplay;
using UnholyRites.Content;
using UnholyRites.Example;
using UnholyRites.Rendering;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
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
            var (host, _) = Start();
            using (host)
            {
                PlayerHUD hud = Object.FindAnyObjectByType<PlayerHUD>();
                Run(host, "give Weapon_FlickerZip", "draw UNDEFINED1", "frames 1");
                hud.ManualUpdate();
                Assert.False(hud.crosshairVisible);
                Run(host, "give staff UNDEFINED2", "draw UNDEFINED2", "frames 1");
                hud.ManualUpdate();
                Assert.True(hud.crosshairVisible);

                // 2000 for the staff, three quarters of 800 for the chamber, nothing for the insurance.
                InventoryItem staff = host.Equipment.EquippedItems[InventorySlot.UNDEFINED2];
                staff.SetCompatibleAttachments(new List<ItemDefinition> { AssetAccess.GetAsset(ItemIds.Attachment_Insurance) });
                Run(host, "fit UNDEFINED2 Attachment_Insurance", "fit UNDEFINED2 chamber_cell");
                Assert.Equal(2, staff.attachments.Count);
                Assert.Equal(2600, staff.PriceBase);
                Assert.Equal(100, host.Equipment.EquippedItems[InventorySlot.UNDEFINED1].PriceBase);

                Assert.False(staff.CanRecieveCaliberMod());
                Assert.True(host.Equipment.EquippedItems[InventorySlot.UNDEFINED1].CanRecieveCaliberMod());
            }
        }

        [Fact]
        public void TheRerollBenchKeepsOutSpellScrollsTheSpawnMenuListsTheModsItemsAndAnOpenPanelHoldsTheCamera()
        {
            var (host, _) = Start(cheats: true);
            using (host)
            {
                Assert.True(ContentManifest.TryGetItem(Host.PluginGuid + ":scroll_fireball", out ItemDefinition spell));
                var scroll = new InventoryItem(spell);
                var oil = new InventoryItem(AssetAccess.GetAsset(ItemIds.Enchantment_Fire));
                var bench = new GameObject("Bench").AddComponent<OilRerollStation>();
                bench.rerollConfirmButton = bench.gameObject.AddComponent<Button>();
                SingleItemPerSlotGrid oilSlot = bench.gameObject.AddComponent<SingleItemPerSlotGrid>();
                oilSlot.filterType = ItemFilterType.Oil;
                SingleItemPerSlotGrid anySlot = bench.gameObject.AddComponent<SingleItemPerSlotGrid>();
                bench.grids.AddRange(new[] { oilSlot, anySlot });
                Assert.False(oilSlot.PassesFilter(scroll));
                Assert.True(oilSlot.PassesFilter(oil));
                Assert.True(anySlot.PassesFilter(scroll));

                // A scroll that got onto the bench another way is left out of the reroll.
                anySlot.items.Add(scroll);
                bench.UpdateCombination();
                Assert.Empty(bench.itemsToReroll);
                Assert.False(bench.rerollConfirmButton.interactable);
                oilSlot.items.Add(oil);
                bench.UpdateCombination();
                Assert.Equal(new[] { oil }, bench.itemsToReroll);
                Assert.True(bench.rerollConfirmButton.interactable);

                var devTools = new GameObject("DevTools").AddComponent<DevToolsManager>();
                devTools.PopulateSpawnMenuItems();
                Assert.Equal(SpellContent.SpawnableItems.Select(i => i.id).OrderBy(i => i.ToString()),
                    devTools.itemListsByCategory["Unholy Rites"].Keys.OrderBy(i => i.ToString()));

                // The spell workbench takes the mouse: the camera does not turn until it closes.
                var view = host.PlayerUnit.gameObject.AddComponent<ExtendedCameraController>();
                Run(host, "set Developer/DeveloperMode true", "frames 1", "hold P 1");
                view.RotateCamera(5f, 3f);
                Assert.Equal((0f, 0f), (view.currentYAngle, view.currentXAngle));
                Run(host, "frames 1", "hold P 1");
                view.RotateCamera(5f, 3f);
                Assert.Equal((5f, 3f), (view.currentYAngle, view.currentXAngle));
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
                // from where the first ends) are live: each is drawn from its own range with its own settings.
                Run(host, "give staff", "inscribe UNDEFINED1 sigil", "draw UNDEFINED1", "look 0 0 8", "frames 1", "fire 10");
                Assert.Contains("Voxel backend 'custom' ready", log.ToString());
                Assert.Equal(new[] { (0f, 1f, 0f), (400f, 0f, 1f) }, ScriptableRenderContext.Executed.Select(d =>
                    (d.material.GetFloat("_InstanceOffset"), d.material.GetFloat("_Spin"), d.material.GetFloat("_AlignToOffset"))));
            }
        }
    }
}
