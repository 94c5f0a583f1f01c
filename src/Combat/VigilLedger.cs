using System;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Spells;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// The Oath of Vigil: an enemy feared or blinded under the oath is watched, and when it dies
    /// what is left of its fear or blindness passes once to the nearest enemy it could see. The one
    /// that receives it is not watched, so it goes no further.
    /// </summary>
    internal static class VigilLedger
    {
        /// <summary>How far from the body the fear or blindness can pass, as the oath's text says.</summary>
        internal const float Reach = 6f;

        internal static void Record(Unit target, MarkKind mark, Unit caster)
        {
            // Only fear and blindness pass; a body already dead is past watching.
            if (target == null || !target.IsAlive || (mark != MarkKind.Fear && mark != MarkKind.Blind)) return;
            try
            {
                // One watch per body, kept on the body itself, so it goes when the body does and
                // nothing has to be cleared between levels.
                if (!target.gameObject.TryGetComponent(out VigilWatch watch))
                    watch = target.gameObject.AddComponent<VigilWatch>();
                watch.Watch(target, mark, caster);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Vigil could not watch {target.name}: {e.Message}");
            }
        }

        /// <summary>
        /// Passes what was left of a dead body's mark to the nearest enemy it could see, topped up
        /// rather than stacked, as every fear and blindness is.
        /// </summary>
        internal static void Pass(Unit dead, Vector3 where, MarkKind mark, float remaining, Unit caster)
        {
            if (remaining <= 0f) return;
            try
            {
                Unit heir = SpellHitResolver.NearestEnemyInSight(where, Reach, dead, null);
                if (heir == null) return;
                float increment = remaining - SpellMarks.Read(heir, mark);
                if (increment <= 0f) return;
                float gained = SpellMarks.Apply(heir, mark, increment, caster);
                Plugin.Log.LogInfo($"Vigil: {mark} {remaining:0.#} left on the dead passed to {heir.name} (+{gained:0.#}).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Vigil could not pass {mark} on: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Reads, every frame the body lives, what it carries of each mark laid under the oath, so that
    /// what is passed on is what was left while it was alive, whatever its death clears.
    /// </summary>
    internal sealed class VigilWatch : MonoBehaviour
    {
        private Unit _unit;
        private bool _fearWatched;
        private bool _blindWatched;
        private float _fear;
        private float _blind;
        private Unit _fearedBy;
        private Unit _blindedBy;

        internal void Watch(Unit unit, MarkKind mark, Unit caster)
        {
            _unit = unit;
            // The latest caster to renew a mark is the one it passes on from.
            if (mark == MarkKind.Fear)
            {
                _fearWatched = true;
                _fearedBy = caster;
                _fear = SpellMarks.Read(unit, mark);
            }
            else
            {
                _blindWatched = true;
                _blindedBy = caster;
                _blind = SpellMarks.Read(unit, mark);
            }
        }

        private void Update()
        {
            if (_unit == null)
            {
                Destroy(this);
                return;
            }
            if (!_unit.IsAlive)
            {
                // Destroyed first, so a failure below is not retried every frame.
                Destroy(this);
                Vector3 where = _unit.transform.position;
                if (_fearWatched) VigilLedger.Pass(_unit, where, MarkKind.Fear, _fear, _fearedBy);
                if (_blindWatched) VigilLedger.Pass(_unit, where, MarkKind.Blind, _blind, _blindedBy);
                return;
            }
            // A mark that wore off before the death is no longer watched, and a body with none left
            // is let go.
            if (_fearWatched)
            {
                _fear = SpellMarks.Read(_unit, MarkKind.Fear);
                _fearWatched = _fear > 0f;
            }
            if (_blindWatched)
            {
                _blind = SpellMarks.Read(_unit, MarkKind.Blind);
                _blindWatched = _blind > 0f;
            }
            if (!_fearWatched && !_blindWatched) Destroy(this);
        }
    }
}
