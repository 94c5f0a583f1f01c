/*
 * Makes living NPCs that carry at least 10 PoisonOnTouch spit drops of liquid around themselves,
 * faster the more they carry. Tick runs only on the authoritative side. Every 0.35 seconds, Rescan
 * rebuilds the list of sprayers and keeps the six nearest the player. On every call, Spray throws
 * from those whose own timer is due. Timers are keyed by instance ID in NextSpray and are dropped
 * when their NPC leaves the list.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace UnholyRites.Combat
{
    internal static class PoisonFountain
    {
        private const float Floor = 10f;

        private const float SlowestInterval = 1.1f;
        private const float FastestInterval = 0.3f;

        private const int DropsPerSpray = 3;
        private const float LobSpeed = 5f;

        private const int MaxSprayers = 6;

        private const float ScanInterval = 0.35f;

        private static readonly Dictionary<int, float> NextSpray = new Dictionary<int, float>();
        private static readonly List<Npc> Candidates = new List<Npc>();
        private static readonly List<int> Stale = new List<int>();
        private static float _nextScan;

        /// <summary>
        /// Resets the timers and the scan clock, so the next Tick rescans at once and rebuilds the
        /// candidate list.
        /// </summary>
        internal static void Clear()
        {
            NextSpray.Clear();
            _nextScan = 0f;
        }

        internal static void Tick(float now, bool authoritative)
        {
            if (!authoritative) return;
            try
            {
                if (now >= _nextScan)
                {
                    _nextScan = now + ScanInterval;
                    Rescan(now);
                }
                Spray(now);
            }
            catch (Exception e)
            {
                // The warning records which game objects existed when the frame failed. The next
                // Tick simply tries again.
                GameManager game = StaticInstance<GameManager>.Instance;
                Plugin.Log.LogWarning("The poison fountain stopped for a frame. " +
                    "state=" + (game != null ? game.gameState.ToString() : "no GameManager") + " " +
                    $"graphContext={game != null && game.graphContext != null} " +
                    $"unitRoot={game != null && HasUnitRoot(game)} " +
                    $"player={game != null && game.PlayerUnit != null} " +
                    $"units={StaticInstance<UnitManager>.Instance != null} " +
                    $"candidates={Candidates.Count}" + System.Environment.NewLine + e);
            }
        }

        private static bool HasUnitRoot(GameManager game)
        {
            return game.graphContext != null && game.graphContext.unitRoot != null;
        }

        private static void Rescan(float now)
        {
            Candidates.Clear();
            UnitManager units = StaticInstance<UnitManager>.Instance;
            GameManager game = StaticInstance<GameManager>.Instance;
            if (units == null || game == null) return;
            // In the Menu and Idle states, or when the unit root is missing, the list stays empty
            // and nothing sprays.
            if (game.gameState == GameState.Menu || game.gameState == GameState.Idle ||
                !HasUnitRoot(game)) return;
            Npc[] all = units.GetAllNpcs(includeDeadAndUnconscious: false);
            if (all == null) return;

            Unit player = game.PlayerUnit;
            // When there is no player, distance is measured from the world origin.
            Vector3 eye = player != null ? player.transform.position : Vector3.zero;
            for (int i = 0; i < all.Length; i++)
            {
                Npc npc = all[i];
                if (npc == null || !npc.IsAlive || npc.Stats == null) continue;
                if (npc.Stats.GetStatus(EntityAttributes.PoisonOnTouch) < Floor) continue;
                Candidates.Add(npc);
            }

            // Only the MaxSprayers NPCs nearest the player keep spraying, which limits how many
            // drops are thrown at once.
            if (Candidates.Count > MaxSprayers)
            {
                Candidates.Sort((a, b) =>
                {
                    Vector3 ra = a.transform.position - eye;
                    Vector3 rb = b.transform.position - eye;
                    return ra.sqrMagnitude.CompareTo(rb.sqrMagnitude);
                });
                Candidates.RemoveRange(MaxSprayers, Candidates.Count - MaxSprayers);
            }

            Stale.Clear();
            // Timers of NPCs that are no longer listed are removed, so a returning NPC starts
            // again with a fresh staggered delay.
            foreach (KeyValuePair<int, float> pair in NextSpray)
            {
                bool still = false;
                for (int i = 0; i < Candidates.Count; i++)
                    if (Candidates[i].GetInstanceID() == pair.Key) { still = true; break; }
                if (!still) Stale.Add(pair.Key);
            }
            for (int i = 0; i < Stale.Count; i++) NextSpray.Remove(Stale[i]);
        }

        private static void Spray(float now)
        {
            for (int i = 0; i < Candidates.Count; i++)
            {
                Npc npc = Candidates[i];
                if (npc == null || !npc.IsAlive || npc.Stats == null) continue;
                float carried = npc.Stats.GetStatus(EntityAttributes.PoisonOnTouch);
                if (carried < Floor) continue;
                int key = npc.GetInstanceID();
                if (NextSpray.TryGetValue(key, out float at) && now < at) continue;
                // A newly seen NPC only gets a random first delay within its interval, so sprayers
                // found in the same scan do not all fire together.
                if (!NextSpray.ContainsKey(key))
                {
                    NextSpray[key] = now + UnityEngine.Random.Range(0f, Interval(carried));
                    continue;
                }
                NextSpray[key] = now + Interval(carried);
                Throw(npc, carried);
            }
        }

        /// <summary>
        /// InverseLerp clamps, so poison of 10 gives 1.1 seconds, 55 gives 0.7 seconds, and 100 or
        /// more gives 0.3 seconds.
        /// </summary>
        private static float Interval(float carried)
        {
            float t = Mathf.InverseLerp(Floor, 100f, carried);
            return Mathf.Lerp(SlowestInterval, FastestInterval, t);
        }

        private static void Throw(Npc npc, float carried)
        {
            Vector3 mouth = npc.transform.position + Vector3.up * HeadHeight(npc);
            // This speed becomes the horizontal landing distance in metres: 4 at the floor and 7
            // at 100.
            float speed = Mathf.Lerp(4f, 7f, Mathf.InverseLerp(Floor, 100f, carried));
            float drop = mouth.y - npc.transform.position.y;
            float g = Mathf.Abs(Physics.gravity.y);
            // This is the time a drop launched upward at LobSpeed takes to fall back through drop,
            // from y = v·t − g·t²/2 = −drop. With v = 5, g = 9.81 and drop = 1.7, it gives (5 +
            // √58.4) / 9.81 ≈ 1.29 s.
            float flight = (LobSpeed + Mathf.Sqrt(LobSpeed * LobSpeed + 2f * g * drop)) / g;
            // Distance divided by flight time gives the horizontal speed. The 0.1 floor guards
            // against a near-zero flight time.
            float outward = speed / Mathf.Max(flight, 0.1f);

            for (int i = 0; i < DropsPerSpray; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Each drop gets a random heading and 65–115% of the horizontal speed, which
                // scatters the drops around the mouth.
                float push = outward * UnityEngine.Random.Range(0.65f, 1.15f);
                SpellLiquid.Throw(new Vector3(Mathf.Cos(angle) * push, LobSpeed,
                    Mathf.Sin(angle) * push), mouth, npc);
            }
        }

        private static float HeadHeight(Npc npc)
        {
            // The mouth sits at 90% of a capsule collider's height. Other colliders, and capsules
            // no taller than 0.1, use 1.7.
            if (npc.mainCollider is CapsuleCollider capsule && capsule.height > 0.1f)
                return capsule.height * 0.9f;
            return 1.7f;
        }
    }
}
