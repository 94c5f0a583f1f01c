using System.Linq;
using System.Text.RegularExpressions;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Localization;
using Xunit;
using static UnholyRites.Tests.HostJobsTests;

namespace UnholyRites.Tests
{
    /// <summary>How a staff is worked by hand: two hands, sequences, chants and beams, through the example host.</summary>
    public class StaffHandTests
    {
        [Fact]
        public void TheAimButtonCastsTheTwinStaffsSecondHand()
        {
            var (host, _) = Start();
            using (host)
            {
                // The first "next" divides the hands: fireball on the trigger, frostbolt on the aim button.
                Run(host, "give twinstaff", "inscribe UNDEFINED1 fireball", "inscribe UNDEFINED1 next", "inscribe UNDEFINED1 frostbolt",
                    "draw UNDEFINED1", "spawn grunt 0 0 8", "frames 1", "aim 2", "frames 60");
                Npc grunt = host.Units[0];
                Assert.Equal(100f - 12f, grunt.Stats.GetStatus(EntityAttributes.Health));
                Assert.Equal(20f, grunt.Stats.GetStatus(EntityAttributes.Cold));

                Run(host, "fire 2", "frames 60");
                Assert.Equal(100f - 12f - 20f, grunt.Stats.GetStatus(EntityAttributes.Health));
            }
        }

        [Fact]
        public void ASequenceCastsItsSegmentsInTurnAndReloadGoesBackToTheFirst()
        {
            var (host, log) = Start();
            using (host)
            {
                Run(host, "give staff", "inscribe UNDEFINED1 fireball", "inscribe UNDEFINED1 next", "inscribe UNDEFINED1 frostbolt",
                    "draw UNDEFINED1", "frames 1", "fire 2", "frames 30", "fire 2", "frames 30", "fire 2", "frames 30", "status",
                    "reload", "fire 2", "frames 30");
                string[] costs = Regex.Matches(log.ToString(), @"Cast: \d+ effects, (\d+) mana").Select(m => m.Groups[1].Value).ToArray();
                // Fireball, frostbolt, fireball again; after the reload the fireball once more instead of the frostbolt.
                Assert.Equal(new[] { "20", "12", "20", "20" }, costs);
                // The mana gauge's label shows the segment the next press casts.
                Assert.Contains("mana gauge '2/2'", log.ToString());
            }
        }

        [Fact]
        public void AChantEndsOnReleaseBreaksOnWalkingAndSlowsTheWalk()
        {
            var (host, log) = Start();
            using (host)
            {
                Run(host, "give staff", "inscribe UNDEFINED1 fireball", "inscribe UNDEFINED1 ritual", "draw UNDEFINED1", "frames 1",
                    "fire 60", "frames 2");
                Assert.Contains("Chant interrupted.", log.ToString());

                // One frame at the full 6 m/s before the chant begins, then the staff's 0.45 of it.
                Run(host, "walk 0 1", "fire 10", "walk 0 0", "frames 2");
                Assert.Equal(0.1f + 9 * 6f * 0.45f / 60f, host.PlayerUnit.transform.position.z, 3);

                Run(host, "walk 0 1", "fire 40", "walk 0 0", "frames 2");
                Assert.Contains("The ritual broke: you moved while chanting.", log.ToString());
                Assert.Contains(SpellTerms.RitualBroken.English, host.Alerts);
                Assert.DoesNotContain("Cast: ", log.ToString());

                // Held to its end standing still, the ritual is cast.
                Run(host, "fire 160");
                Assert.Contains("Cast: 1 effects, 20 mana", log.ToString());
            }
        }

        [Fact]
        public void AHeldBeamKeepsStrikingAndDrawingManaUntilReleased()
        {
            var (host, log) = Start();
            using (host)
            {
                Run(host, "give staff", "inscribe UNDEFINED1 lightning", "draw UNDEFINED1", "spawn grunt 0 0 8", "frames 1", "fire 60");
                Npc grunt = host.Units[0];
                // 12 every 0.2 s through the second it was held.
                Assert.Equal(100f - 5 * 12f, grunt.Stats.GetStatus(EntityAttributes.Health));
                Assert.True(Plugin.Session.Mana.Current < 1200f);

                Run(host, "frames 60");
                Assert.Contains("Beam closed (released)", log.ToString());
                Assert.Equal(100f - 5 * 12f, grunt.Stats.GetStatus(EntityAttributes.Health));
            }
        }
    }
}
