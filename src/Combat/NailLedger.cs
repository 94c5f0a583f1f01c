/*
 * Keeps a per-unit tally of damage taken while a brand mark is on the unit, and pays back half of
 * it, up to a cap, when the brand is cashed. Branded opens or refreshes an account and records the
 * seed of the cast that branded the unit. Bank adds non-spell damage to the account. Cash turns
 * the account into a payout, clears the brand and closes the account. Every account is dropped
 * whenever the game's seed or level index changes.
 */
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Spells;
using UnityEngine;
using UnholyRites.Spells.Casting;

namespace UnholyRites.Combat
{
    internal static class NailLedger
    {
        internal const float Share = 0.5f;
        internal const float Cap = 105f;

        /// <summary>
        /// Seed holds the branding cast's seed so that Cash can refuse to pay out to that same
        /// cast.
        /// </summary>
        private struct Entry
        {
            internal float Banked;
            internal uint Seed;
        }

        private static readonly Dictionary<Unit, Entry> Accounts = new Dictionary<Unit, Entry>();
        private static readonly List<Unit> Dead = new List<Unit>();
        /// <summary>
        /// This starts at long.MinValue so the first call always sees a change and clears the
        /// accounts.
        /// </summary>
        private static long _level = long.MinValue;

        internal static void Branded(Unit target, uint castSeed)
        {
            if (target == null) return;
            ForgetOnNewLevel();
            // A missing entry, or one whose brand has worn off, starts again from zero, so damage
            // banked under an earlier brand is not carried over. A brand that is still active
            // keeps its total.
            if (!Accounts.TryGetValue(target, out Entry entry) ||
                SpellMarks.Read(target, MarkKind.Brand) <= 0f) entry.Banked = 0f;
            entry.Seed = castSeed;
            Accounts[target] = entry;
        }

        internal static void Bank(Unit unit, float damage)
        {
            if (unit == null || damage <= 0f) return;
            // Damage dealt while either spell scope counter is open is never banked, so spell
            // damage does not feed the ledger.
            if (SpellDamageScope.Spell > 0 || SpellDamageScope.Indirect > 0) return;
            ForgetOnNewLevel();
            Prune();

            Accounts.TryGetValue(unit, out Entry entry);
            entry.Banked += damage;
            Accounts[unit] = entry;
        }

        internal static float Cash(Unit target, uint castSeed)
        {
            if (target == null || target.Stats == null) return 0f;
            if (SpellMarks.Read(target, MarkKind.Brand) <= 0f) return 0f;
            if (!Accounts.TryGetValue(target, out Entry entry)) return 0f;
            // The nail that pierced a body cannot also be what is owed for it.
            if (castSeed != 0u && entry.Seed == castSeed) return 0f;

            // For example, 150 banked gives 75, and 300 banked gives 150, which is cut to 105.
            float owed = entry.Banked * Share;
            if (owed > Cap) owed = Cap;

            // The brand is zeroed and the entry removed so each bank pays out only once.
            target.Stats.SetStatus(SpellMarks.ToStatus(MarkKind.Brand), 0f, false);
            Accounts.Remove(target);
            Plugin.Log.LogInfo(
                $"Nail: cashed {entry.Banked:0.#} banked on {target.name} for {owed:0.#} holy.");
            return owed;
        }

        private static void Prune()
        {
            // Null and dead units are only swept once 128 accounts exist, which keeps the cost of
            // each hit low.
            if (Accounts.Count < 128) return;
            Dead.Clear();
            foreach (KeyValuePair<Unit, Entry> pair in Accounts)
                if (pair.Key == null || !pair.Key.IsAlive) Dead.Add(pair.Key);
            for (int i = 0; i < Dead.Count; i++) Accounts.Remove(Dead[i]);
        }

        private static void ForgetOnNewLevel()
        {
            GameManager game = StaticInstance<GameManager>.Instance;
            // The seed and the level index are combined into one key, with the index shifted 48
            // bits. When there is no GameManager, the key is 0.
            long level = game != null ? game.currentSeed ^ ((long)game.currentLevelIndex << 48) : 0L;
            if (level == _level) return;
            _level = level;
            Accounts.Clear();
        }
    }
}
