using System.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using Xunit;
using static UnholyRites.Tests.HostJobsTests;

namespace UnholyRites.Tests
{
    /// <summary>The rules every spell hit rests on: what stops, pierces and bounces a shot, what walls hide, whom a spell spares.</summary>
    public class CombatRuleTests
    {
        [Fact]
        public void ShotsPierceAtSeventyPercentStopOnWallsAndBounceAndWallsShieldFromALanding()
        {
            var (host, _) = Start();
            using (host)
            {
                // Ahead a row of four; behind, one beyond a wall; to the left, one past a patch of floor; to the right,
                // one in the open and one behind a wall beside where a fireball falls.
                Run(host, "spawn grunt 0 0 6", "spawn grunt 0 0 10", "spawn grunt 0 0 14", "spawn grunt 0 0 18",
                    "wall 0 0 -5", "spawn grunt 0 0 -8", "spawn grunt -10 0 0",
                    "wall 8 0 0.5", "spawn grunt 8 0 -1.5", "spawn grunt 8 0 1.5",
                    "give staff", "inscribe UNDEFINED1 fireball", "inscribe UNDEFINED1 pierce", "draw UNDEFINED1",
                    "look 0 1 10", "frames 1", "fire 2", "frames 60",
                    "give staff UNDEFINED2", "inscribe UNDEFINED2 fireball", "draw UNDEFINED2",
                    "look 0 1 -8", "frames 1", "fire 2", "frames 60",
                    "give staff UNDEFINED2", "inscribe UNDEFINED2 fireball", "inscribe UNDEFINED2 bounce", "draw UNDEFINED2",
                    "look -6 0 0", "frames 1", "fire 2", "frames 60",
                    "give staff UNDEFINED2", "inscribe UNDEFINED2 fireball", "inscribe UNDEFINED2 skyfall", "draw UNDEFINED2",
                    "look 8 0 0", "frames 1", "fire 60", "frames 120");
                float[] health = host.Units.Select(u => u.Stats.GetStatus(EntityAttributes.Health)).ToArray();
                // 20, then 14 and 9.8 through two pierces, and the third body stops the shot; the wall stops the second
                // shot; the third glances off the floor into its target; the falling fireball's burst does not pass the wall.
                float[] expected = { 80f, 86f, 90.2f, 100f, 100f, 80f, 80f, 100f };
                for (int i = 0; i < expected.Length; i++)
                {
                    Assert.Equal(expected[i], health[i], 0.01f);
                }
            }
        }

        [Fact]
        public void FireDoesDoubleDamageToABurningUnit()
        {
            var (host, log) = Start();
            using (host)
            {
                Run(host, "spawn grunt 0 0 8", "spawn grunt 4 0 8", "stat 1 StatusIsBurning 1", "give staff", "inscribe UNDEFINED1 fireball",
                    "draw UNDEFINED1", "frames 1", "fire 2", "frames 60", "look 4 1 8", "fire 2", "frames 60", "status");
                Assert.Contains("unit 1 grunt Alive health 60/100", log.ToString());
                Assert.Contains("unit 2 grunt Alive health 80/100", log.ToString());
            }
        }

        [Fact]
        public void AnOwnBlastCostsTheCasterAFifthUnlessSelfDamageIsOffOrTheProgramSpares()
        {
            var (host, log) = Start(cheats: true);
            using (host)
            {
                // Another player of the session stands in the blast too: with friendly fire off it is never struck.
                var body = new GameObject("Ally") { layer = host.PlayerUnit.gameObject.layer };
                body.transform.position = new Vector3(2f, 0f, 3f);
                body.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
                Unit ally = body.AddComponent<Unit>();
                ally.isPlayer = true;
                ally.Stats.SetBaseAttribute(EntityAttributes.MaxHealth, 100f);
                ally.Initialize(null);
                ally.faction = FactionIds.Player;
                GameManager.Instance.Players.Add(new Player { playerUnit = ally });

                Run(host, "set Developer/DeveloperMode true", "set Testing/StaffProgram meteor", "look 0 1.6 6", "frames 1",
                    "hold G 2", "frames 120");
                Assert.Equal(100f - 80f * 0.2f, host.PlayerUnit.Stats.GetStatus(EntityAttributes.Health));
                Assert.Equal(100f, ally.Stats.GetStatus(EntityAttributes.Health));

                // Two more blasts: one with self-damage off, one from a program that spares its caster.
                Run(host, "set Gameplay/SelfDamage false", "hold G 2", "frames 120",
                    "set Gameplay/SelfDamage true", "set Testing/StaffProgram meteor > spare", "frames 1", "hold G 2", "frames 120");
                Assert.Equal(3, log.ToString().Split("Cast: 1 effects, 120 mana").Length - 1);
                Assert.Equal(84f, host.PlayerUnit.Stats.GetStatus(EntityAttributes.Health));
                Assert.Equal(100f, ally.Stats.GetStatus(EntityAttributes.Health));
            }
        }
    }
}
