/*
 * Tests for the plug-in's runtime jobs, each run through an example host that loads the plug-in
 * and applies text events. Start builds a host that logs to a StringWriter. Run applies events and
 * fails on any the host refuses, and Printed returns only what a run of events added to the log.
 * The tests cast spells and then check the logged casts, sounds, alerts and unit statuses against
 * exact figures. Because the plug-in, Harmony and the host keep static state, the assembly
 * attribute runs these tests one at a time, and each test disposes its host.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Effects;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnholyRites.Example;
using UnholyRites.Localization;
using Xunit;

// The plug-in, Harmony and the stand-ins keep static state, so the hosts run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnholyRites.Tests
{
    /// <summary>The jobs the plug-in does, each through the example host: plug-in loaded, events applied.</summary>
    public class HostJobsTests
    {
        /// <summary>
        /// The cheats flag is passed to the host and decides whether the save starts with cheats
        /// enabled; ContentTests uses this helper too.
        /// </summary>
        internal static (Host host, StringWriter log) Start(bool cheats = false)
        {
            var log = new StringWriter();
            return (new Host(log, null, cheats), log);
        }

        internal static void Run(Host host, params string[] events)
        {
            foreach (string e in events)
            {
                // Apply reports false for an event it could not apply, and the event's text
                // becomes the failure message.
                Assert.True(host.Apply(e), e);
            }
        }

        /// <summary>Runs the events and returns what they printed.</summary>
        internal static string Printed(Host host, StringWriter log, params string[] events)
        {
            // The log only grows, so the text past its old length is exactly what these events
            // printed.
            int from = log.ToString().Length;
            Run(host, events);
            return log.ToString().Substring(from);
        }

        /// <summary>The poison pools lying in the level.</summary>
        internal static BloodDecal[] Pools() => UnityEngine.Object.FindObjectsByType<BloodDecal>(UnityEngine.FindObjectsSortMode.None)
            .Where(d => d.data != null && d.data.bloodType == DecalType.Acid).ToArray();

        [Fact]
        public void PluginLoadsWithItsConfigurationAndPatchesAndUnhooksOnDestroy()
        {
            var (host, log) = Start();
            using (host)
            {
                // The configuration file is written on load, holding the defaults: no probe
                // instances, self-damage on.
                string config = File.ReadAllText(host.ConfigPath);
                Assert.Contains("InstanceCount = 0", config);
                Assert.Contains("SelfDamage = true", config);
                Assert.Contains("Unholy Rites loaded.", log.ToString());
                Assert.NotNull(Plugin.Session);
                // The plug-in's Harmony owner id is the content prefix without its colon.
                Assert.Contains("branedor.sulfur.unholy_rites",
                    Harmony.GetPatchInfo(AccessTools.Method(typeof(Holdable), nameof(Holdable.SetTrigger))).Owners);

                // A value outside the range is clamped to it.
                Run(host, "set RenderProbe/InstanceCount 999999");
                Assert.Equal(300_000, Plugin.ProbeInstanceCount.Value);
                Run(host, "set RenderProbe/InstanceCount 0");

                // Destroying the plug-in's game object must clear the session and leave no method
                // patched under the plug-in's id.
                UnityEngine.Object.DestroyImmediate(host.PluginBehaviour.gameObject);
                Assert.Null(Plugin.Session);
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(),
                    m => Harmony.GetPatchInfo(m).Owners.Contains("branedor.sulfur.unholy_rites"));
            }
        }

        [Fact]
        public void CastingTheDrawnStaffHurtsTheEnemyAndTheManaRefills()
        {
            var (host, log) = Start();
            using (host)
            {
                // One fireball costs 20 of the 1200 mana, leaving 1180.
                Run(host, "give staff", "inscribe UNDEFINED1 fireball", "draw UNDEFINED1", "spawn grunt 0 0 8", "frames 2",
                    "fire 2");
                Assert.Contains("Cast: 1 effects, 20 mana, left 1180/1200", log.ToString());
                // After 240 frames the grunt has taken damage and the mana is full again.
                Run(host, "frames 240");
                Assert.True(host.Units[0].Stats.GetStatus(EntityAttributes.Health) < 100f);
                Assert.Equal(1200f, Plugin.Session.Mana.Current);
            }
        }
        [Fact]
        public void SpellsPlayTheirElementsSoundsScaledByCostAndADarkSigilHumsWhileItStands()
        {
            var (host, log) = Start();
            using (host)
            {
                // A fireball costs a third of the reference cast: quieter, higher and nearer, where it leaves and where it hits.
                // A meteor costs twice as much: louder, lower and further, and it lands with the explosion.
                Run(host, "give staff", "inscribe UNDEFINED1 fireball", "draw UNDEFINED1", "spawn grunt 0 0 8", "frames 1", "fire 2",
                    "frames 60", "give longstaff UNDEFINED2", "inscribe UNDEFINED2 meteor", "draw UNDEFINED2", "frames 1", "fire 2", "frames 120");
                // The fireball and meteor figures match 3·log2 and −2·log2 of the cost ratio. The
                // fireball's third gives −4.75 dB and +3.17 semitones, and the meteor's 2 gives +3
                // dB and −2 semitones with a distance scale of 1.41.
                Assert.Contains("Sound FireShot plays at (0.00, 1.60, 1.20): VolumeDecibel -4.75, PitchSemitone 3.17, DistanceScale 0.7\n", log.ToString());
                Assert.Contains("Sound FireImpact plays at (0.00, 1.56, 7.50): VolumeDecibel -4.75, PitchSemitone 3.17, DistanceScale 0.7\n", log.ToString());
                Assert.Contains("Sound ExplosionLarge plays at (0.00, 0.00, 4.84): VolumeDecibel 3, PitchSemitone -2, DistanceScale 1.41\n", log.ToString());
                // With the scaling off every sound plays as authored.
                Run(host, "set Sound/PowerScaling 0", "fire 2", "frames 120");
                // With scaling off, the line ends at the position, with no volume, pitch or
                // distance figures.
                Assert.Contains("Sound ExplosionLarge plays at (0.00, 0.00, 4.84)\n", log.ToString());

                // The dark sigil's chant, then its loop on the ground for as long as the sigil stands.
                Run(host, "give staff UNDEFINED2", "inscribe UNDEFINED2 sigil", "draw UNDEFINED2", "look 0 0 8", "frames 1", "fire 60");
                // The sigil is aimed at the ground 8 m ahead. The chant plays once, and the loop
                // runs on the plug-in's ambience source until the sigil is gone, which has
                // happened within the next 600 frames.
                Assert.Contains("Sound Status32Activate plays at (0.00, 0.00, 7.81)\n", log.ToString());
                Assert.Contains("Sound SFX_Bullet_Effect_Dark_Loop_SE plays on UnholyRites ambience at (0.00, 0.00, 7.81)\n", log.ToString());
                Assert.DoesNotContain("Sound SFX_Bullet_Effect_Dark_Loop_SE stops", log.ToString());
                Run(host, "frames 600");
                Assert.Contains("Sound SFX_Bullet_Effect_Dark_Loop_SE stops on UnholyRites ambience", log.ToString());
            }
        }

        [Fact]
        public void RefusalsGiveTheirAlertsAndTheBloodPriceIsPaidInHealth()
        {
            var (host, log) = Start();
            using (host)
            {
                // The first staff drawn in a save is given a fireball, so the second one is empty.
                Run(host, "give staff", "draw UNDEFINED1", "frames 1", "give staff UNDEFINED2", "draw UNDEFINED2", "frames 1", "fire 2");
                // The first staff got the starter fireball, so the second is empty: the log line
                // and the alert both fire.
                Assert.Contains("The staff has no spells.", log.ToString());
                Assert.Contains(SpellTerms.StaffEmpty.English, host.Alerts);

                // Split alone gives nothing castable. The 40 frames let the earlier attempt's
                // delay pass.
                Run(host, "inscribe UNDEFINED2 split", "frames 40", "fire 2");
                Assert.Contains("None of the staff's spells can be cast.", log.ToString());
                Assert.Contains(SpellTerms.AllLeftOut.English, host.Alerts);

                Run(host, "give staff UNDEFINED2", "inscribe UNDEFINED2 meteor", "inscribe UNDEFINED2 split", "inscribe UNDEFINED2 split",
                    "inscribe UNDEFINED2 empower", "draw UNDEFINED2", "look 0 30 100", "frames 40", "fire 2", "frames 120", "fire 2");
                // Meteor, two splits and empower make 4 effects for 720 mana, leaving 1200 − 720 =
                // 480.
                Assert.Contains("Cast: 4 effects, 720 mana, left 480/1200", log.ToString());
                // 120 frames later the mana has only risen to 541, 61 more, which is short of the
                // 720 needed.
                Assert.Contains("Not enough mana: need 720, have 541", log.ToString());
                Assert.Contains(SpellTerms.ManaShort.English, host.Alerts);

                // The blood spell swaps the mana cost for 5 health: 0 mana spent, and health goes
                // from 100 to 95.
                Run(host, "give staff UNDEFINED2", "inscribe UNDEFINED2 fireball", "inscribe UNDEFINED2 blood", "draw UNDEFINED2",
                    "frames 40", "fire 2");
                Assert.Contains("Cast: 1 effects, 0 mana, left 1200/1200, health -5", log.ToString());
                Assert.Equal(95f, host.PlayerUnit.Stats.GetStatus(EntityAttributes.Health));
                // A price that would leave less than a quarter of the player's health is refused.
                Run(host, "hurt 70", "frames 60", "fire 2");
                // After hurt 70, health is 25. Paying 5 would leave 20, under a quarter of 100, so
                // the cast is refused and health stays at 25.
                Assert.Contains("Not enough health to pay the blood price: 5", log.ToString());
                Assert.Contains(SpellTerms.BloodShort.English, host.Alerts);
                Assert.Equal(25f, host.PlayerUnit.Stats.GetStatus(EntityAttributes.Health));
            }
        }

        [Fact]
        public void PayloadsCastOnHitAndOnKillAndMarksBecomeStatuses()
        {
            var (host, log) = Start();
            using (host)
            {
                Run(host, "give staff", "inscribe UNDEFINED1 fireball", "inscribe UNDEFINED1 onhit", "inscribe UNDEFINED1 frostbolt",
                    "draw UNDEFINED1", "spawn grunt 0 0 8", "frames 1", "fire 2", "frames 60");
                Npc grunt = host.Units[0];
                // The fireball deals 20, and the frostbolt it carries on hit deals 12 and adds 20
                // cold, leaving 100 − 20 − 12 = 68.
                Assert.Equal(100f - 20f - 12f, grunt.Stats.GetStatus(EntityAttributes.Health));
                Assert.Equal(20f, grunt.Stats.GetStatus(EntityAttributes.Cold));

                // The second meteor kills the grunt, and the on-kill venom is cast from there.
                Run(host, "give longstaff UNDEFINED2", "inscribe UNDEFINED2 meteor", "inscribe UNDEFINED2 onkill", "inscribe UNDEFINED2 venom",
                    "draw UNDEFINED2", "frames 1", "fire 2", "frames 120", "fire 2", "frames 120");
                Assert.False(grunt.IsAlive);
                Assert.Contains("mine=True, branch 1 played here.", log.ToString());
            }
        }

        [Fact]
        public void HexLinksHoldFourEnemiesPerCaster()
        {
            var (host, log) = Start();
            using (host)
            {
                Run(host, "give staff", "inscribe UNDEFINED1 hex", "draw UNDEFINED1", "frames 1");
                // Five grunts at x = −4, −2, 0, 2 and 4, each hexed in turn. With four links per
                // caster, the fifth hex releases the oldest, unit 0.
                for (int x = -4; x <= 4; x += 2)
                {
                    Run(host, $"spawn grunt {x} 0 8", $"look {x} 1 8", "fire 2", "frames 60");
                }
                float[] links = host.Units.Select(u => u.Stats.GetStatus(EntityAttributes.HexLink)).ToArray();
                Assert.Equal(new[] { 0f, 100f, 100f, 100f, 100f }, links);

                // A direct hit on one linked enemy deals half its damage to each of the others.
                float[] before = host.Units.Select(u => u.Stats.GetStatus(EntityAttributes.Health)).ToArray();
                // Unit 4 takes the direct hit. Units 1 to 3 each lose half of that, and unlinked
                // unit 0 loses nothing.
                Run(host, "look 4 1 8", "fire 2", "frames 60");
                float[] lost = host.Units.Select((u, i) => before[i] - u.Stats.GetStatus(EntityAttributes.Health)).ToArray();
                Assert.True(lost[4] > 0f);
                Assert.Equal(new[] { 0f, lost[4] / 2, lost[4] / 2, lost[4] / 2 }, lost.Take(4));

                // Struck again, the oldest link becomes the newest: a sixth hex releases the one after it.
                Run(host, "look -2 1 8", "fire 2", "frames 60", "spawn grunt 6 0 8", "look 6 1 8", "fire 2", "frames 60");
                // Re-hexing unit 1 makes it the newest link, so the oldest is now unit 2, and the
                // sixth grunt's hex releases it.
                Assert.Equal(new[] { 0f, 100f, 0f, 100f, 100f, 100f }, host.Units.Select(u => u.Stats.GetStatus(EntityAttributes.HexLink)));

                // A hex blow that kills leaves no link on the body.
                string printed = Printed(host, log, "stat 6 Health 1", "fire 2", "frames 60", "status");
                // At 1 health the hex kills unit 6. The pattern then allows any statuses after the
                // position, except HexLink.
                Assert.Matches(@"unit 6 grunt Dead health 0/100 at \(6, 0, 8\)(, (?!HexLink)\w+ [\d.]+)*\r?\n", printed);
            }
        }

        [Fact]
        public void ConcussionPushesAwayAndGatherPullsTowardTheField()
        {
            var (host, log) = Start();
            using (host)
            {
                // Pushed on along the shot, from 8 m out.
                Run(host, "give staff", "inscribe UNDEFINED1 fireball", "inscribe UNDEFINED1 concussion", "draw UNDEFINED1",
                    "spawn grunt 0 0 8", "frames 1", "fire 2", "frames 60", "status");
                // Hit from 8 m, the grunt loses 20 health and is pushed on along the shot to 10.4
                // m.
                Assert.Contains("unit 1 grunt Alive health 80/100 at (0, 0, 10.4)", log.ToString());

                // A pull works from a field on the ground, toward its centre: from 2 m beside it to half a metre.
                Run(host, "give staff UNDEFINED2", "inscribe UNDEFINED2 sigil", "inscribe UNDEFINED2 gather", "draw UNDEFINED2",
                    "spawn grunt 2 0 8", "look 0 0 8", "frames 1", "fire 60", "frames 60", "status");
                // The grunt spawned 2 m beside the sigil ends half a metre from its centre, losing
                // 12 health.
                Assert.Contains("unit 2 grunt Alive health 88/100 at (0.5, 0, 8)", log.ToString());
            }
        }

        [Fact]
        public void RaisingTheDeadBuriesTheGoodsLyingThere()
        {
            var (host, log) = Start();
            using (host)
            {
                // Two meteors kill the grunt and a weapon is dropped beside it. The gravekeeper's
                // rite of sigil, raise and grave goods then raises the grunt over that ground.
                Run(host, "give longstaff", "inscribe UNDEFINED1 meteor", "draw UNDEFINED1", "spawn grunt 0 0 8", "frames 1",
                    "fire 2", "frames 120", "fire 2", "frames 120", "drop Weapon_Longboy 1 0 8", "give gravekeeper UNDEFINED2",
                    "inscribe UNDEFINED2 sigil", "inscribe UNDEFINED2 raise", "inscribe UNDEFINED2 grave_goods", "draw UNDEFINED2",
                    "look 0 0 8", "frames 1", "fire 60", "frames 300");
                Assert.Contains("Grave goods: 1 in reach, 1 taken", log.ToString());
                Npc raised = host.Units[1];
                Assert.True(raised.IsAlive);
                Assert.True(raised.Stats.GetAttribute(EntityAttributes.MaxHealth) > 50f);
                // The dropped weapon was taken, so no pickup is left in the level.
                Assert.Empty(UnityEngine.Object.FindObjectsByType<PerfectRandom.Sulfur.Core.Items.Pickup>(UnityEngine.FindObjectsSortMode.None));
            }
        }

        [Fact]
        public void ThePoisonWizardSpraysPoolsUntilASpellKillsIt()
        {
            var (host, _) = Start();
            using (host)
            {
                // It carries poison on its skin and lobs it about while it lives.
                Run(host, "spawn GoblinWizardPoison 0 0 8", "frames 240");
                // The message reports how many pools were found if fewer than three were laid.
                Assert.True(Pools().Length >= 3, "the fountain's drops laid " + Pools().Length);

                Run(host, "give longstaff", "inscribe UNDEFINED1 meteor", "draw UNDEFINED1", "frames 1", "fire 2", "frames 120", "fire 2", "frames 120");
                Assert.False(host.Units[0].IsAlive);
                // Counted at death: 240 frames later there are no new pools.
                int laid = Pools().Length;
                Run(host, "frames 240");
                Assert.Equal(laid, Pools().Length);
            }
        }

        [Fact]
        public void ARiteRaisesEachBodyOnceAndSutureStitchesThreeIntoOneStrongerBody()
        {
            var (host, log) = Start();
            using (host)
            {
                // Three grunts are killed together, and the suture oath is worn in a passive slot
                // before the rite is cast.
                Run(host, "give longstaff", "inscribe UNDEFINED1 meteor", "draw UNDEFINED1", "spawn grunt 0 0 8", "spawn grunt 1 0 8",
                    "spawn grunt -1 0 8", "frames 1", "fire 2", "frames 120", "fire 2", "frames 120", "give oath_suture PASSIVE_1",
                    "give gravekeeper UNDEFINED2", "inscribe UNDEFINED2 sigil", "inscribe UNDEFINED2 raise", "draw UNDEFINED2",
                    "look 0 0 8", "frames 1", "fire 60", "frames 300");
                // The log line gives the rite's flags and the stitch count for the three bodies.
                Assert.Contains("A rite takes 3 of the dead (mine=True authoritative=True consumes=False, stitched into one x3).", log.ToString());
                // The bodies burst as they rise: one stitched body stands, three times as strong as one raised alone.
                Assert.Equal(new[] { false, false, false, true }, host.Units.Select(u => u != null));
                // The units list keeps the destroyed bodies, which compare equal to null, and the
                // stitched body is index 3. Its 150 max health is three times the 50 of one raised
                // alone.
                Assert.Equal(150f, host.Units[3].Stats.GetAttribute(EntityAttributes.MaxHealth));

                // A second rite over the same ground finds none of them.
                Run(host, "fire 60", "frames 300");
                // The second rite logs no take, and no unit is added.
                Assert.Equal(1, Count(log.ToString(), "A rite takes"));
                Assert.Equal(4, host.Units.Count);
            }
        }

        [Fact]
        public void TheOathOfTheNailCashesWhatGunfireBankedOnABrandedEnemy()
        {
            var (host, log) = Start();
            using (host)
            {
                // Crusader damage is what the player's gear gives: each bullet deals it again, and a brand banks it.
                Run(host, "stat 0 CrusaderDamage 10", "give staff", "inscribe UNDEFINED1 brand", "draw UNDEFINED1", "spawn grunt 0 0 8", "frames 1", "fire 2", "frames 60",
                    "give Weapon_FlickerZip UNDEFINED2", "draw UNDEFINED2", "ammo 50", "reload");
                // Three bursts after the brand, each repeating the 10 crusader damage, bank 30.
                // The nail oath then cashes that for 15 holy, half the banked amount.
                for (int shot = 0; shot < 3; shot++)
                {
                    Run(host, "fire 1", "frames 5");
                }
                Run(host, "give oath_nail PASSIVE_1", "give staff UNDEFINED2", "inscribe UNDEFINED2 fireball", "draw UNDEFINED2",
                    "frames 1", "fire 2", "frames 60");
                Assert.Contains("Nail: cashed 30 banked on grunt for 15 holy.", log.ToString());
                // The payout removes the brand.
                Assert.Equal(0f, host.Units[0].Stats.GetStatus(EntityAttributes.Bleed));
            }
        }

        [Fact]
        public void TheOathOfVigilPassesBlindnessOnFromTheDead()
        {
            var (host, log) = Start();
            using (host)
            {
                // Radiance blinds the grunt 3 m away. The other two are spawned after the cast, so
                // neither is blinded by it.
                Run(host, "give oath_vigil PASSIVE_1", "give staff", "inscribe UNDEFINED1 radiance", "draw UNDEFINED1",
                    "spawn grunt 0 0 3", "frames 1", "fire 2", "frames 60", "spawn grunt 2 0 7", "spawn grunt -3 0 7.5");
                // The heir at (2, 0, 7) is about 4.47 m from the blinded grunt, and the farther
                // one at (−3, 0, 7.5) about 5.41 m, so the heir is nearest.
                Npc blinded = host.Units[0], heir = host.Units[1], farther = host.Units[2];
                Assert.True(blinded.Stats.GetStatus(EntityAttributes.Blind) > 0f);
                Assert.Equal(0f, heir.Stats.GetStatus(EntityAttributes.Blind));

                Run(host, "give Weapon_FlickerZip UNDEFINED2", "draw UNDEFINED2", "ammo 50", "reload", "look 0 1 3");
                // Up to ten bursts, stopping when the blinded grunt dies. The extra frames let the
                // death be handled.
                for (int shot = 0; shot < 10 && blinded.IsAlive; shot++)
                {
                    Run(host, "fire 1", "frames 5");
                }
                Run(host, "frames 5");
                Assert.False(blinded.IsAlive);
                Assert.True(heir.Stats.GetStatus(EntityAttributes.Blind) > 0f);
                Assert.Contains("Vigil: Blind", log.ToString());

                // Passed once, to the nearest: the heir is not watched, so its death passes nothing on.
                Run(host, "reload", "frames 60", "look 2 1 7");
                for (int shot = 0; shot < 10 && heir.IsAlive; shot++)
                {
                    Run(host, "fire 1", "frames 5");
                }
                Run(host, "frames 5");
                Assert.False(heir.IsAlive);
                Assert.Equal(0f, farther.Stats.GetStatus(EntityAttributes.Blind));
                // The heir's death passes nothing on, so the Vigil line appears exactly once.
                Assert.Equal(1, Count(log.ToString(), "Vigil: "));
            }
        }

        [Fact]
        public void AMissCastsItsPayloadWhereTheShotLanded()
        {
            var (host, _) = Start();
            using (host)
            {
                // The shot is aimed at the ground 6 m ahead with no enemy, so the on-miss venom
                // lands there and lays three pools.
                Run(host, "give staff", "inscribe UNDEFINED1 fireball", "inscribe UNDEFINED1 onmiss", "inscribe UNDEFINED1 venom",
                    "draw UNDEFINED1", "look 0 0 6", "frames 1", "fire 2", "frames 120");
                Assert.Equal(3, Pools().Length);
            }
        }

        [Fact]
        public void FireOnAChilledEnemyLeavesPuddles()
        {
            var (host, _) = Start();
            using (host)
            {
                Run(host, "give staff", "inscribe UNDEFINED1 frostbolt", "draw UNDEFINED1", "spawn grunt 0 0 8", "frames 1");
                for (int i = 0; i < 2; i++)
                {
                    Run(host, "fire 2", "frames 60");
                }
                Npc grunt = host.Units[0];
                // Two frostbolts at 20 cold each give 40.
                Assert.Equal(40f, grunt.Stats.GetStatus(EntityAttributes.Cold));
                Run(host, "give staff UNDEFINED2", "inscribe UNDEFINED2 fireball", "draw UNDEFINED2", "frames 1", "fire 2");
                // Steps one frame at a time, up to 60 frames, until the chill is gone.
                for (int i = 0; i < 60 && grunt.Stats.GetStatus(EntityAttributes.Cold) > 0f; i++) Run(host, "frames 1");
                // 40 chill at 0.6 a point, in the frame the fireball lands: the puddles at its feet soak it from the next.
                Assert.Equal(0f, grunt.Stats.GetStatus(EntityAttributes.Cold));
                Assert.Equal(24f, grunt.Stats.GetStatus(EntityAttributes.Wet));
                Run(host, "frames 60");
                // The puddles are counted as blood decals after another 60 frames.
                Assert.Equal(3, UnityEngine.Object.FindObjectsByType<BloodDecal>(UnityEngine.FindObjectsSortMode.None).Length);
            }
        }

        [Fact]
        public void TheTestProgramCastsWithTheDebugKeyOnlyOnASaveWithCheats()
        {
            var (host, log) = Start(cheats: true);
            using (host)
            {
                // With developer mode on, holding G casts the test staff's default program.
                // Fireball, split and empower make 2 effects for 60 mana.
                Run(host, "set Developer/DeveloperMode true", "spawn grunt 0 0 8", "frames 1", "hold G 2", "frames 30");
                Assert.Contains("Test staff ready [fireball > split > empower]", log.ToString());
                Assert.Contains("Cast: 2 effects, 60 mana", log.ToString());
                Assert.True(host.Units[0].Stats.GetStatus(EntityAttributes.Health) < 100f);

                // An unknown name is reported and skipped, yet the ready line still shows the
                // program as written.
                Run(host, "set Testing/StaffProgram frostbolt, nonsense", "frames 1");
                Assert.Contains("Test staff skipped unknown spells: nonsense.", log.ToString());
                Assert.Contains("Test staff ready [frostbolt, nonsense]", log.ToString());

                // The loaded save was not started with cheats, so the tools are disarmed and
                // holding G adds no cast.
                Run(host, "load", "frames 1");
                Assert.Contains("Developer tools are disarmed: this save was not started with cheats enabled.", log.ToString());
                int casts = Count(log.ToString(), "Cast: ");
                Run(host, "hold G 2", "frames 30");
                Assert.Equal(casts, Count(log.ToString(), "Cast: "));
            }
        }

        private static int Count(string text, string part)
        {
            int n = 0;
            // Each search resumes one character past the last match, so overlapping occurrences
            // are counted too.
            for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }
    }
}
