using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnholyRites.Combat
{
    /// <summary>
    /// The hex links a caster's strikes lay on figures.
    ///
    /// A link is a single stat field on the struck figure. One caster may hold up to four links at once;
    /// what keeps count of them is a small list per caster, and the oldest link is released when a fifth
    /// is laid.
    /// </summary>
    internal static class HexLinks
    {
        /// <summary>
        /// The fifth link pushes out the oldest.
        /// </summary>
        const int PerCaster = 4;

        static readonly Dictionary<int, List<Unit>> Links = new Dictionary<int, List<Unit>>();
        static readonly List<int> Gone = new List<int>();

        /// <summary>
        /// Record the link on the figure the strike just hit.
        /// </summary>
        internal static void Linked(Unit caster, Unit target)
        {
            if (caster == null || target == null) return;
            // Only a target whose HexLink status is already positive is recorded.
            if (target.Stats == null || target.Stats.GetStatus(EntityAttributes.HexLink) <= 0f) return;

            /// <summary>
            /// A dead figure keeps no link.
            /// </summary>
            if (!target.IsAlive)
            {
                Release(target);
                return;
            }

            // Destroyed figures are pruned only once more than eight casters are being tracked.
            if (Links.Count > 8) Forget();

            /// <summary>
            /// Keyed by the caster's instance id rather than by the object.
            /// </summary>
            int id = caster.GetInstanceID();
            if (!Links.TryGetValue(id, out List<Unit> geasa))
            {
                geasa = new List<Unit>(PerCaster + 1);
                Links[id] = geasa;
            }

            // Walked backwards so RemoveAt does not skip the entry that follows.
            for (int i = geasa.Count - 1; i >= 0; i--)
            {
                Unit has = geasa[i];
                if (has == null) { geasa.RemoveAt(i); continue; }

                /// <summary>
                /// A dead body still carrying the link is released before it is forgotten, since this
                /// list is the only thing that still knows it has it.
                /// </summary>
                bool kept = has.Stats != null && has.Stats.GetStatus(EntityAttributes.HexLink) > 0f;
                if (kept && !has.IsAlive) { Release(has); kept = false; }

                // Entries whose link has lapsed are dropped. The target is taken out wherever it
                // sits and re-added at the end, so striking it again makes it the newest.
                if (!kept || has == target) geasa.RemoveAt(i);
            }

            geasa.Add(target);

            // Index 0 is the oldest. It is dropped from the list and its status is cleared.
            while (geasa.Count > PerCaster)
            {
                Unit spent = geasa[0];
                geasa.RemoveAt(0);
                Release(spent);
            }
        }

        /// <summary>
        /// Drop destroyed figures from every list, and the lists that are left empty.
        /// </summary>
        static void Forget()
        {
            Gone.Clear();

            foreach (var kv in Links)
            {
                // Destroyed units compare equal to null, so they are removed here.
                kv.Value.RemoveAll(u => u == null);
                if (kv.Value.Count == 0) Gone.Add(kv.Key);
            }

            for (int i = 0; i < Gone.Count; i++) Links.Remove(Gone[i]);
        }

        static void Release(Unit unit)
        {
            if (unit != null && unit.Stats != null)
            {
                // Only the status is cleared. Removing the unit from any list is the caller's job.
                unit.Stats.SetStatus(EntityAttributes.HexLink, 0f, false);
            }
        }
    }
}
