using System.Linq;
using PerfectRandom.Sulfur.Core.Effects;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.World;
using Xunit;
using static UnholyRites.Tests.HostJobsTests;

namespace UnholyRites.Tests
{
    /// <summary>The element-and-mark reactions and the caster's own flash, through the host.</summary>
    public class CombatReactionTests
    {
        [Fact]
        public void ElectricChainsAlongSoakedUnitsNoFurtherThanItsHops()
        {
            var (host, _) = Start();
            using (host)
            {
                // A dry unit beside the first is passed over; the fifth soaked one is a hop too far.
                Run(host, "spawn grunt 0 0 8", "spawn grunt 4 0 8", "spawn grunt 8 0 8", "spawn grunt 12 0 8", "spawn grunt 16 0 8",
                    "spawn grunt -3 0 8", "stat 1 Wet 30", "stat 2 Wet 30", "stat 3 Wet 30", "stat 4 Wet 30", "stat 5 Wet 30",
                    "give staff", "inscribe UNDEFINED1 lightning", "draw UNDEFINED1", "look 0 1 8", "frames 1", "fire 30", "frames 10");
                float[] health = host.Units.Select(u => u.Stats.GetStatus(EntityAttributes.Health)).ToArray();
                // 12 on the beam's first tick hops on as 7.2, 4.32 and 2.59, once: the first unit is then shocked.
                float[] expected = { 100f - 7.2f, 100f - 4.32f, 100f - 2.592f, 100f, 100f };
                for (int i = 0; i < expected.Length; i++)
                {
                    Assert.Equal(expected[i], health[i + 1], 0.01f);
                }
                Assert.True(health[0] < 100f);
            }
        }

        [Fact]
        public void FireDetonatesPoisonAndItsPoolsBurnOnFromPoolToPool()
        {
            var (host, _) = Start();
            using (host)
            {
                Run(host, "give staff", "inscribe UNDEFINED1 venom", "draw UNDEFINED1", "spawn grunt 0 0 8", "frames 1", "fire 2");
                Npc grunt = host.Units[0];
                for (int i = 0; i < 60 && grunt.Stats.GetStatus(EntityAttributes.Poison) == 0f; i++) Run(host, "frames 1");
                Assert.Equal(12f, grunt.Stats.GetStatus(EntityAttributes.Poison));
                Run(host, "frames 120");
                Assert.Equal(3, Pools().Length);

                // The poison it carries (the venom's 12, and what a pool it stands in has added) detonates at 3.5 a point,
                // 15 points at most, on top of the fireball's 20, and the pools around go up.
                float carried = System.Math.Min(15f, grunt.Stats.GetStatus(EntityAttributes.Poison));
                Run(host, "give staff UNDEFINED2", "inscribe UNDEFINED2 fireball", "draw UNDEFINED2", "frames 1", "fire 2", "frames 60");
                Assert.Equal(0f, grunt.Stats.GetStatus(EntityAttributes.Poison));
                Assert.Equal(100f - 10f - 20f - 3.5f * carried, grunt.Stats.GetStatus(EntityAttributes.Health));
                Assert.Empty(Pools());
                Assert.Equal(3, Fires());

                // Fire landing on poison lights it; poison that lands by the flames before they spread burns too.
                Run(host, "draw UNDEFINED1", "look -3 0 2", "frames 1", "fire 2", "frames 120", "give staff UNDEFINED2",
                    "inscribe UNDEFINED2 fireball", "inscribe UNDEFINED2 venom", "draw UNDEFINED2", "frames 1", "fire 2", "frames 60");
                Assert.Empty(Pools());
                Assert.Equal(3 + 6, Fires());
            }
        }

        [Fact]
        public void SpellFireLightsAgainOnceTheFirstFlamesHaveBurntOut()
        {
            var (host, _) = Start();
            using (host)
            {
                // Ten venoms on the floor lie in 30 pools; a fireball sets them alight, 24 flames at most.
                Run(host, "give staff", "inscribe UNDEFINED1 venom", "give staff UNDEFINED2", "inscribe UNDEFINED2 fireball",
                    "draw UNDEFINED1", "look -3 0 4", "frames 1");
                for (int i = 0; i < 10; i++) Run(host, "fire 2", "frames 20");
                Run(host, "frames 60", "draw UNDEFINED2", "frames 1", "fire 2", "frames 120");
                Assert.Equal(24, Fires());

                // Once they have burnt out, fire on fresh poison lights again.
                Run(host, "frames 600");
                Assert.Equal(0, Fires());
                Run(host, "draw UNDEFINED1", "frames 1", "fire 2", "frames 60", "draw UNDEFINED2", "frames 1", "fire 2", "frames 60");
                Assert.True(Fires() > 0);
            }
        }

        [Fact]
        public void AGruntStandingInWaterIsSoakedAndLightningChainsToIt()
        {
            var (host, log) = Start();
            using (host)
            {
                // Fire on a chilled grunt lays water at its feet; a second grunt stands in it.
                Run(host, "spawn grunt 0 0 8", "give staff", "inscribe UNDEFINED1 frostbolt", "draw UNDEFINED1", "frames 1", "fire 2", "frames 60",
                    "fire 2", "frames 60", "give staff UNDEFINED2", "inscribe UNDEFINED2 fireball", "draw UNDEFINED2", "frames 1", "fire 2",
                    "frames 60", "spawn grunt 1 0 7.5", "frames 60");
                Assert.Matches(@"unit 2 grunt Alive health 100/100 at \(1, 0, 7\.5\), Wet \d+\n", Printed(host, log, "status"));

                // Lightning on the first chains on to it: 12 at 0.6.
                Assert.Contains("unit 2 grunt Alive health 92.8/100", Printed(host, log, "give staff", "inscribe UNDEFINED1 lightning",
                    "draw UNDEFINED1", "look 0 1 8", "frames 1", "fire 30", "frames 10", "status"));
            }
        }

        [Fact]
        public void FrostTurnsSoakBackToChillExceptOnAUnitStandingInWater()
        {
            var (host, log) = Start();
            using (host)
            {
                // Fire on the first, chilled twice, soaks it and lays water at its feet; the second is as soaked, on dry ground.
                Run(host, "spawn grunt 0 0 8", "spawn grunt 4 0 8", "give staff", "inscribe UNDEFINED1 frostbolt", "draw UNDEFINED1",
                    "frames 1", "fire 2", "frames 60", "fire 2", "frames 60", "give staff UNDEFINED2", "inscribe UNDEFINED2 fireball",
                    "draw UNDEFINED2", "frames 1", "fire 2", "frames 60", "stat 2 Wet 24",
                    "draw UNDEFINED1", "frames 1", "fire 2", "frames 60", "look 4 1 8", "fire 2", "frames 60", "status");
                // Frost takes 24 soak as 4.8 chill on top of its own 20, but not from a unit standing in water.
                Assert.Matches(@"unit 1 grunt Alive health 44/100 at \(0, 0, 8\), Cold 20, Wet \d+\n", log.ToString());
                Assert.Contains("unit 2 grunt Alive health 88/100 at (4, 0, 8), Cold 24.8\n", log.ToString());
            }
        }

        [Fact]
        public void RadianceFlashesItsCasterAndAFireballDoesNot()
        {
            var (host, _) = Start();
            using (host)
            {
                Run(host, "give staff", "inscribe UNDEFINED1 fireball", "draw UNDEFINED1", "frames 1", "fire 2", "frames 60");
                Assert.Equal(0f, host.PlayerUnit.Stats.GetStatus(EntityAttributes.Blind));
                Run(host, "give staff UNDEFINED2", "inscribe UNDEFINED2 radiance", "draw UNDEFINED2", "frames 1", "fire 2");
                Assert.Equal(1.5f, host.PlayerUnit.Stats.GetStatus(EntityAttributes.Blind));
            }
        }

        private static int Fires() => UnityEngine.Object.FindObjectsByType<FireSpreader>(UnityEngine.FindObjectsSortMode.None).Length;
    }
}
