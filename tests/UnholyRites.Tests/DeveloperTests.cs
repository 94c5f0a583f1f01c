using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnholyRites.Example;
using UnholyRites.Localization;
using UnholyRites.Spells;
using Xunit;
using static UnholyRites.Tests.HostJobsTests;

namespace UnholyRites.Tests
{
    /// <summary>The developer tools and the mod's languages, through the example host.</summary>
    public class DeveloperTests
    {
        private static int Count(StringWriter log, string part) => log.ToString().Split('\n').Count(l => l.Contains(part));

        [Fact]
        public void TheDebugKeysActAndAnOpenPanelHoldsTheCastUntilTheToolsDisarmAndCloseIt()
        {
            var (host, log) = Start(cheats: true);
            using (host)
            {
                Run(host, "set Developer/DeveloperMode true", "frames 1", "hold H 1", "frames 1", "hold H 1", "hold J 1", "hold K 1");
                Assert.Contains("Preset 2/" + SpellPresets.All.Length + ": split: two fireballs", log.ToString());
                Assert.Matches(@"Render \d+/\d+: ", log.ToString());
                // K steps the sound catalogue on from wherever an earlier bench left it.
                Assert.Matches(@"\[sound \d+/\d+\] \w+/[\w/]+  asset=", log.ToString());

                // The sound workbench, then the spell workbench, takes the keyboard: the debug cast does nothing.
                Run(host, "hold L 1", "hold G 2", "frames 30", "hold L 1", "hold P 1", "hold G 2", "frames 30");
                Assert.Equal(0, Count(log, "Cast: "));

                // Disarming closes the open bench, so once armed again the debug key casts.
                Run(host, "load", "frames 1", "load cheats", "frames 1", "hold G 2", "frames 30");
                Assert.Equal(1, Count(log, "Cast: "));
                // Left disarmed: the tools' state outlives the host, as it does the plug-in.
                Run(host, "load", "frames 1");
            }
        }

        [Fact]
        public void TheSoundWorkbenchsKnobsChangeWhatItPlays()
        {
            var (host, log) = Start(cheats: true);
            using (host)
            {
                // The bench plays whichever sound an earlier bench left it at, at the camera, as authored.
                Run(host, "set Developer/DeveloperMode true", "frames 1", "hold L 1", "click ▶ 播放");
                string sound = Regex.Match(log.ToString(), @"Sound (\w+) plays at \(0\.00, 1\.60, 0\.00\)\n").Groups[1].Value;
                Assert.NotEmpty(sound);

                // Two sliders and a toggle, played; held on, it plays at once again; closed, it stops.
                Run(host, "slide 音高 -12", "toggle 倒放", "slide 音量 6", "click ▶ 播放", "toggle 持续播放", "frames 1", "hold L 1");
                Assert.Equal(2, Count(log, "Sound " + sound + " plays at (0.00, 1.60, 0.00): PitchSemitone -12, Reverse True, StartPosition 1, VolumeDecibel 6"));
                Assert.Contains("Sound " + sound + " stops everywhere", log.ToString());
                Run(host, "load", "frames 1");
            }
        }

        [Fact]
        public void TheSoundWorkbenchsSilenceStopsTheSoundsStillPlaying()
        {
            var (host, log) = Start(cheats: true);
            using (host)
            {
                Run(host, "set Developer/DeveloperMode true", "frames 1", "hold L 1", "click ▶ 播放");
                string sound = Regex.Match(log.ToString(), @"Sound (\w+) plays at").Groups[1].Value;
                Assert.Contains("Sound " + sound + " stops everywhere", Printed(host, log, "click 静音全场"));
                Run(host, "load", "frames 1");
            }
        }

        [Fact]
        public void TheSpellWorkbenchCompilesWhatIsTypedAndSelectsPresetsButNotOverAStaffInHand()
        {
            var (host, log) = Start(cheats: true);
            using (host)
            {
                // While the program is typed, its letters are not debug keys: P and H do nothing.
                Run(host, "set Developer/DeveloperMode true", "frames 1", "hold P 1", "type frostbolt > venom", "hold P 1", "hold H 1", "click 编译");
                Assert.Contains("Test staff ready [frostbolt > venom]", log.ToString());
                Assert.DoesNotContain("Preset ", log.ToString());

                Run(host, "click 2. fireball > split");
                Assert.Contains("Preset 2/" + SpellPresets.All.Length + ": split: two fireballs", log.ToString());

                Run(host, "give staff", "draw UNDEFINED1", "frames 1", "click 编译");
                Assert.Contains("A staff is equipped; it decides what is cast.", log.ToString());
                Run(host, "click 关闭", "load", "frames 1");
            }
        }

        [Fact]
        public void PlayerPagesAreExportedOnceInBothLanguagesOnlyInDeveloperMode()
        {
            var (host, log) = Start();
            using (host)
            {
                string folder = Path.Combine(host.Root, "pages");
                Run(host, "set Testing/ExportPlayerDocs " + folder);
                Assert.Contains("Player pages were not exported: DeveloperMode is off.", log.ToString());
                Assert.False(Directory.Exists(folder));

                Run(host, "set Developer/DeveloperMode true", "set Testing/ExportPlayerDocs " + folder, "set Gameplay/SelfDamage false");
                Assert.Equal(1, Count(log, "Player pages exported: 8 pages to '" + folder + "'."));
                Assert.Equal(new[] { "examples.md", "obtaining.md", "spells.md", "staves-and-gear.md" },
                    Directory.GetFiles(Path.Combine(folder, "zh-CN")).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Contains("# Spells", File.ReadAllText(Path.Combine(folder, "en", "spells.md")));
                Assert.Contains("# 法术", File.ReadAllText(Path.Combine(folder, "zh-CN", "spells.md")));
                // The setting empties itself, in the file too.
                Assert.Contains("ExportPlayerDocs = ", File.ReadAllLines(host.ConfigPath));
                Assert.Equal(1, Count(log, "Player pages were not exported"));
            }
        }

        [Fact]
        public void TheModsTextFollowsTheGamesLanguageThroughI2()
        {
            // The plug-in registers once per process, when the game's language routine first ends, at start:
            // as in a new process, an earlier host's run of the routine is forgotten.
            HarmonyLib.AccessTools.Field(typeof(Patches.LanguageSourcesLoadedPatch), "_fired").SetValue(null, false);
            var (host, log) = Start();
            using (host)
            {
                Assert.Contains("Localization registered: 10 terms across 3 languages. Current: English (en), mod text in English", log.ToString());

                Run(host, "language Chinese (Traditional)", "give staff", "draw UNDEFINED1", "frames 1", "give staff UNDEFINED2", "draw UNDEFINED2", "frames 1", "fire 2");
                Assert.Contains(SpellTerms.StaffEmpty.Traditional, host.Alerts);
                Assert.Contains("法杖上沒有法術。", log.ToString());
                Run(host, "language English");
            }
        }

        [Fact]
        public void TheModsTextStartsInTheSystemsChinese()
        {
            try
            {
                foreach (var (system, ready) in new[] { (UnityEngine.SystemLanguage.Chinese, "法杖就绪 ["), (UnityEngine.SystemLanguage.ChineseTraditional, "法杖就緒 [") })
                {
                    UnityEngine.Application.systemLanguage = system;
                    var (host, log) = Start();
                    using (host)
                    {
                        Run(host, "frames 1");
                        Assert.Contains(ready, log.ToString());
                    }
                }
            }
            finally
            {
                UnityEngine.Application.systemLanguage = UnityEngine.SystemLanguage.English;
                SpellText.Language = SpellLanguage.English;
            }
        }
    }
}
