using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.World;
using UnholyRites.Spells;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// Fire that is made somewhere, as opposed to fire that is swept along.
    ///
    /// These go where the hit was, as a copy of the Molotov's own flame.
    /// </summary>
    internal static class SpellFire
    {
        // What a lit flame is called inside a Molotov. A FireSpreader with none
        // of this name is taken as the fallback.
        private const string FlameName = "MolotovFireParticle";

        /// <summary>
        /// How many of its own flames are allowed to be alive at once.
        /// </summary>
        private const int MaxLiveFires = 24;

        // The range a flame's size is drawn from.
        private const int MinFlameSize = 4;
        /// <summary>
        /// Random.Range with ints excludes the maximum, so a flame's size is 4 to 7.
        /// </summary>
        private const int MaxFlameSize = 8;

        // What throws a flame clear of where it is lit.
        private const float BurstForce = 15f;

        private static FireSpreader _template;
        private static bool _searched;
        private static bool _reportedMissing;

        internal static int LiveFires { get; set; }

        /// <summary>
        /// Counts the live flames from zero again.
        /// </summary>
        internal static void Clear()
        {
            LiveFires = 0;
        }

        /// <summary>
        /// Lights the ground at a point as the Molotov's own flame would.
        ///
        /// The prefab is copied from a FireSpreader that is already loaded.
        /// </summary>
        internal static void Light(Vector3 where, in Reaction rule, int hopsLeft)
        {
            // A flame is counted once it is lit and counted out when it is destroyed, so past 24
            // live flames nothing more is lit, chain hops included.
            if (LiveFires >= MaxLiveFires) return;

            FireSpreader template = Template();
            if (template == null) return;

            try
            {
                // Lifted 0.4 above the point so the flame starts clear of the ground.
                GameObject flame = UnityEngine.Object.Instantiate(template.gameObject,
                                                                  where + Vector3.up * 0.4f,
                                                                  Quaternion.identity);

                // The prefab keeps its flames switched off until a FireSpreader
                // turns them on, and a flame left off never ignites anything.
                flame.SetActive(true);

                FireSpreader spreader = flame.GetComponent<FireSpreader>();
                // Without a FireSpreader the copy is left at the prefab's own state.
                if (spreader != null)
                {
                    spreader.Initialize(UnityEngine.Random.Range(MinFlameSize, MaxFlameSize));
                }

                Burst(flame);

                LiveFires++;

                // What happens to a flame once it is old: a poison fire that
                // lasts gets out into the liquid next to it before it goes.
                if (hopsLeft > 0 && rule.LiquidReach > 0f)
                {
                    flame.AddComponent<PoisonFireChain>().Configure(in rule, hopsLeft);
                }
                else
                {
                    flame.AddComponent<FireTally>();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A fire could not be lit: " + e.Message);
            }
        }

        private static void Burst(GameObject flame)
        {
            if (!flame.TryGetComponent(out Rigidbody body)) return;

            // A kinematic body ignores forces, so it is made dynamic before the push.
            body.isKinematic = false;

            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector3 push = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // The upward part is always 15, and the sideways part 6 to 15 in a random direction.
            body.AddForce((push * UnityEngine.Random.Range(0.4f, 1f) + Vector3.up) * BurstForce,
                          ForceMode.Impulse);
        }

        private static FireSpreader Template()
        {
            // Unity's null check also holds for a destroyed template, so a destroyed one is
            // searched for again.
            if (_template != null) return _template;

            if (_searched && _template == null) _searched = false;
            _searched = true;

            try
            {
                // This also returns prefabs and inactive objects, not only those in the scene.
                FireSpreader[] all = Resources.FindObjectsOfTypeAll<FireSpreader>();

                // A prefab outside the scene that carries the flame's name comes
                // first; otherwise the first one found is used.
                FireSpreader fallback = null;
                for (int i = 0; i < all.Length; i++)
                {
                    FireSpreader candidate = all[i];
                    if (candidate == null) continue;
                    if (fallback == null) fallback = candidate;

                    // A prefab is inactive in the hierarchy, which keeps a live in-scene flame
                    // from being chosen over it.
                    if (candidate.name.StartsWith(FlameName, StringComparison.Ordinal)
                        && !candidate.gameObject.activeInHierarchy)
                    {
                        _template = candidate;
                        break;
                    }
                }

                // The fallback may be a spreader that is already alive in the scene.
                if (_template == null) _template = fallback;

                if (_template != null)
                {
                    // Written on every successful search; the warning below is written only once.
                    Plugin.Log.LogInfo($"Spell fire will copy '{_template.name}' (of {all.Length} found).");
                }
                else if (!_reportedMissing)
                {
                    _reportedMissing = true;
                    Plugin.Log.LogWarning("No FireSpreader could be found, so lighting poison will do nothing. " +
                                          "The game's Molotov flame is reached by type and name; if it has been renamed, that is where to look.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The fire template could not be looked up: " + e.Message);
            }

            return _template;
        }
    }

    /// <summary>
    /// Counts a lit flame out once it is gone, whatever made the tile go.
    /// </summary>
    internal sealed class FireTally : MonoBehaviour
    {
        private void OnDestroy()
        {
            // Clear sets the count to zero while flames may still be alive, so their later
            // decrements are held at zero.
            SpellFire.LiveFires = Mathf.Max(0, SpellFire.LiveFires - 1);
        }
    }

    /// <summary>
    /// What happens once a flame is old: a poison fire that was made to last gets
    /// into the poison that is already lying nearby before it goes.
    ///
    /// One step of the chain. The flame it lights carries on with it, so a fire
    /// can keep walking while there is pool left to walk into.
    /// </summary>
    internal sealed class PoisonFireChain : MonoBehaviour
    {
        /// <summary>
        /// How long after the flame is lit the chain is asked.
        /// </summary>
        private const float Delay = 0.55f;

        /// <summary>
        /// Shared by every chain; only the first found entries are read.
        /// </summary>
        private static readonly List<Vector3> Found = new List<Vector3>();

        private Reaction _rule;
        private int _hopsLeft;
        private float _due;
        private bool _spread;

        internal void Configure(in Reaction rule, int hopsLeft)
        {
            _rule = rule;
            _hopsLeft = hopsLeft;
            // The delay is measured from Configure, which Light calls as the flame is lit.
            _due = Time.time + Delay;
        }

        private void Update()
        {
            if (_spread || Time.time < _due) return;
            // Marked before spreading, so a failure is not retried every frame.
            _spread = true;

            try
            {
                int found = SpellLiquid.ConsumePools(transform.position,
                                                     _rule.LiquidReach,
                                                     _rule.Consumes,
                                                     Found);
                for (int i = 0; i < found; i++)
                {
                    // Each hop passes one fewer on: a flame lit with 3 allows three further waves,
                    // and one lit with 0 only gets a FireTally, which ends the chain.
                    SpellFire.Light(Found[i], in _rule, _hopsLeft - 1);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A fire could not spread: " + e.Message);
            }
        }

        private void OnDestroy()
        {
            SpellFire.LiveFires = Mathf.Max(0, SpellFire.LiveFires - 1);
        }
    }
}
