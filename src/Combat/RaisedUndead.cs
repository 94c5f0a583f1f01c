/*
 * Keeps a raised unit tied to its master for a fixed time and then kills it. Bind sets the master,
 * the stitch factor and the expiry time. Update renews the unit's InstantDeathOnTouch status from
 * the master every half second. Collapse kills the unit when its time runs out, when the master is
 * gone or when renewal fails. Endow later adds health and strength from the rite's offering, at
 * most once.
 */
using System;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace UnholyRites.Combat
{
    internal sealed class RaisedUndead : MonoBehaviour
    {
        private const float RenewInterval = 0.5f;
        internal const float CharmValue = 20f;

        private Unit _unit;
        private Unit _master;
        private float _expiresAt;
        private float _renewAt;
        private bool _collapsed;
        private float _stitch = 1f;
        private bool _endowed;

        internal void Bind(Unit unit, Unit master, float seconds, float stitch = 1f)
        {
            // A stitch below 1 is raised to 1, so the factor passed to HealthEquivalent never
            // drops under 1.
            _stitch = Mathf.Max(1f, stitch);
            _unit = unit;
            _master = master;
            _expiresAt = Time.time + seconds;
            // Zero makes the first Update renew at once.
            _renewAt = 0f;
        }

        internal void Endow(float value)
        {
            if (_endowed || _collapsed || _unit == null || value <= 0f) return;
            // The flag is set before applying, so an apply that throws is not retried. The
            // announcement still goes out.
            _endowed = true;
            try
            {
                Endowment.ApplyRaised(_unit, Endowment.HealthEquivalent(value, _stitch));
                Endowment.ApplyStrength(_unit, value);
            }
            catch (Exception e)
            {
                Endowment.Report("a raised unit", e);
            }
            Offerings.Announce(_unit, Endowment.HealthEquivalent(value, _stitch));
        }

        private void Update()
        {
            if (_collapsed || _unit == null) return;
            if (_unit.UnitState == UnitState.Dead)
            {
                // A unit killed by other means is only marked as collapsed, so Die is not called
                // on it a second time.
                _collapsed = true;
                return;
            }
            if (Time.time >= _expiresAt)
            {
                Collapse();
                return;
            }
            if (Time.time >= _renewAt)
            {
                _renewAt = Time.time + RenewInterval;
                Renew();
            }
        }

        private void Renew()
        {
            try
            {
                // Unity's equality treats a destroyed master as null, so losing the master ends
                // the binding.
                if (_master == null)
                {
                    Collapse();
                    return;
                }
                _unit.RegisterAppliedStatus(EntityAttributes.InstantDeathOnTouch, _master);
                _unit.Stats.SetStatus(EntityAttributes.InstantDeathOnTouch, CharmValue, overwrite: false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A raised unit could not be kept: " + e.Message);
                Collapse();
            }
        }

        private void Collapse()
        {
            _collapsed = true;
            try
            {
                if (_unit != null && _unit.UnitState != UnitState.Dead) _unit.Die();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A raised unit could not be laid back down: " + e.Message);
            }
        }
    }
}
