using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// A mirrored puppet's endowment, waited on rather than looked for.
    ///
    /// It exists because effects and presence travel separately with no ordering between them. The endowment
    /// can reach a machine ahead of presence, so a mirrored spawn that looked for its unit then was asking for
    /// something that was not there yet. Waiting is the whole fix because the write is already idempotent —
    /// health and size are assigned rather than accumulated, so repeating it is harmless.
    ///
    /// The deadline is what keeps a machine that is never announced from polling forever.
    /// </summary>
    internal static class EndowedPuppets
    {
        /// <summary>
        /// Tried every 0.2 s for 10 s, which is about 50 attempts before the endowment is dropped.
        /// </summary>
        const float Patience = 10f;
        const float RetryInterval = 0.2f;

        static readonly List<Pending> Waiting = new List<Pending>();
        /// <summary>
        /// The highest value applied per name. float.MaxValue marks a name as settled, so nothing
        /// more is ever applied to it.
        /// </summary>
        static readonly Dictionary<int, float> Applied = new Dictionary<int, float>();
        static float _retryAt;
        static bool _reportedFailure;

        internal static void Endow(int name, ushort definition, float value)
        {
            // Names of zero or below and negative values are ignored.
            if (name <= 0 || value < 0f) return;

            // Only a value larger than the one already applied goes ahead, so a repeat or a
            // smaller endowment does nothing.
            if (Applied.TryGetValue(name, out float already) && value <= already) return;
            if (TryApply(name, definition, value)) return;

            // Since is stamped with Time.time, while Tick measures against the now it is given.
            Waiting.Add(new Pending { Name = name, Definition = definition, Value = value, Since = Time.time });
        }

        internal static void Tick(float now)
        {
            if (Waiting.Count == 0 || now < _retryAt) return;
            _retryAt = now + RetryInterval;

            // Walked backwards so RemoveAt does not skip the entry that follows.
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                Pending p = Waiting[i];
                if (TryApply(p.Name, p.Definition, p.Value) || now - p.Since > Patience)
                    Waiting.RemoveAt(i);
            }
        }

        internal static void Clear()
        {
            Waiting.Clear();
            Applied.Clear();
        }

        static bool TryApply(int name, ushort definition, float value)
        {
            if (Applied.TryGetValue(name, out float already) && value <= already) return true;

            try
            {
                Component component = Session.Current.Resolve(name);
                if (component == null) return false;

                Unit unit = component as Unit ?? component.GetComponent<Unit>();
                if (unit == null) return false;

                // The name resolved to a different kind of unit, so it is settled and never
                // endowed. A definition of 0 skips this check.
                if (definition != 0 && DefinitionOf(unit) != definition)
                {
                    Applied[name] = float.MaxValue;
                    return true;
                }

                // Recorded before applying. If ApplyRaised throws, the catch settles the name
                // anyway.
                Applied[name] = value;
                RaisedBody.Mark(unit);
                Endowment.ApplyRaised(unit, value);
                return true;
            }
            catch (System.Exception ex)
            {
                // Only the first failure is logged. Clear does not reset this flag.
                if (!_reportedFailure)
                {
                    _reportedFailure = true;
                    Endowment.Report("a mirrored unit", ex);
                }
                Applied[name] = float.MaxValue;
                return true;
            }
        }

        static ushort DefinitionOf(Unit unit)
        {
            UnitSO so = unit.unitSO;
            return so != null ? so.id.value : (ushort)0;
        }

        struct Pending
        {
            public int Name;
            public ushort Definition;
            public float Value;
            public float Since;
        }
    }
}
