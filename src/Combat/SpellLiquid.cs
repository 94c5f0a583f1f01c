/*
 * Puts spell liquids on the ground and later sweeps them away, reusing the game's blood projectile
 * system and its pooled decal prefabs. Spill and Throw launch poison as the game's acid drops.
 * Pour lays water puddles straight onto the floor, using a water effect that BuildWater clones
 * once from the acid entry and caches in _water. ConsumePools finds puddles near a point with a
 * physics overlap on the decal layers, matches them to a mark's status through
 * SpellMarks.ToStatus, records where they stood and retires them. All state is static: the cached
 * water effect, the resolved layer mask, a shared overlap buffer and flags that limit each warning
 * or report to a single log line.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Effects;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnholyRites.Spells;
using UnityEngine;
using UnityEngine.Rendering;

namespace UnholyRites.Combat
{
    // Lays a spell's own liquid on the ground by borrowing effects the game has
    // already made: poison flies as the game's own drops, water is laid as puddles.
    internal static class SpellLiquid
    {
        /// <summary>
        /// Set once, so a missing projectile system or acid entry is logged a single time. Spill
        /// and BuildWater share this flag.
        /// </summary>
        private static bool _reportedMissing;
        /// <summary>
        /// Set after the first sweep that fills every slot of Overlap, so that warning is logged
        /// once.
        /// </summary>
        private static bool _reportedOverlapLimit;
        // A water effect, built once. The game writes no decal for water, so it is
        // cloned from another liquid's effect.
        private static BloodEffectData _water;
        // How far below a drop the floor is looked for.
        private const float GroundReach = 6f;

        /// <summary>
        /// Only Poison has a liquid here, and it maps to the Acid slot of the effect table. Every
        /// other element returns false, so Spill does nothing for it.
        /// </summary>
        private static bool TryLiquidOf(ElementKind element, out DecalType type)
        {
            if (element == ElementKind.Poison) { type = DecalType.Acid; return true; }
            type = default(DecalType);
            return false;
        }

        /// <summary>
        /// Throws drops of an element's liquid outward from a hit point, using the game's
        /// projectile pool. With the same seed, drop i always gets the same velocity from Scatter.
        /// </summary>
        internal static void Spill(ElementKind element, int drops, Vector3 point,
            Vector3 normal, Unit caster, bool authoritative, uint seed)
        {
            // Only the authoritative side spills, so a non-authoritative call returns before
            // touching the pool. Zero or negative drops also return early.
            if (!authoritative || drops <= 0 || !TryLiquidOf(element, out DecalType type)) return;
            try
            {
                BloodProjectileSystemNEW pool = StaticInstance<BloodProjectileSystemNEW>.Instance;
                if (pool == null || pool.bloodEffectData == null)
                {
                    ReportMissing("the blood projectile system is not present");
                    return;
                }
                // The DecalType value is used directly as an index into bloodEffectData, so it is
                // range-checked before the lookup.
                int donor = (int)type;
                if (donor < 0 || donor >= pool.bloodEffectData.Length)
                {
                    ReportMissing(type + " is outside the blood effect table");
                    return;
                }
                BloodEffectData droplet = pool.bloodEffectData[donor];
                if (droplet == null)
                {
                    ReportMissing(type + " has no blood effect asset");
                    return;
                }
                // A room index of -1 is passed when the caster or its current room is unknown.
                int room = -1;
                if (caster != null && caster.currentRoom != null) room = caster.currentRoom.roomIndex;
                // Drops start 0.15 m off the surface along its normal. A near-zero normal (squared
                // length at most 0.000001) cannot be normalized, so straight up is used instead.
                Vector3 from = point + (normal.sqrMagnitude > 0.000001f ? normal.normalized : Vector3.up) * 0.15f;
                for (int i = 0; i < drops; i++)
                {
                    pool.Spawn(from, Scatter(seed, i), droplet, room);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("A spell could not spill " + element + " liquid: " + ex.Message);
            }
        }

        // One drop of poison, flung with the given velocity and left to fall.
        internal static void Throw(Vector3 velocity, Vector3 from, Unit source)
        {
            try
            {
                BloodProjectileSystemNEW pool = StaticInstance<BloodProjectileSystemNEW>.Instance;
                if (pool == null || pool.bloodEffectData == null) return;
                int donor = (int)DecalType.Acid;
                // Unlike Spill, a missing entry here returns without any report.
                if (donor >= pool.bloodEffectData.Length || pool.bloodEffectData[donor] == null) return;
                int room = -1;
                if (source != null && source.currentRoom != null) room = source.currentRoom.roomIndex;
                // Velocity is scaled by the same 50 as Scatter's output. A caller's (1, 0.5, 0)
                // becomes (50, 25, 0).
                pool.Spawn(from, velocity * SpawnSpeedScale, pool.bloodEffectData[donor], room);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("A drop of poison could not be thrown: " + ex.Message);
            }
        }

        // Pour: each drop a puddle of its own, taken from the game's pool and laid on
        // the floor found under it.
        internal static void Pour(MarkKind mark, int count, Vector3 point, uint seed)
        {
            // Only Soak yields an aura, so any other mark returns without placing anything.
            if (count <= 0 || !TryAuraOf(mark, out BloodEffectData aura)) return;
            try
            {
                AutoPool pool = StaticInstance<AutoPool>.Instance;
                if (pool == null || aura.decalPrefab == null) return;
                int placed = 0;
                int grounded = 0;
                BloodDecal sample = null;
                for (int i = 0; i < count; i++)
                {
                    Vector3 origin = point + Offset(seed, i);
                    // CastTrace.Below gets origin as its third argument. A result equal to origin
                    // counts as no floor found, and the puddle is then laid at origin itself.
                    Vector3 floor = CastTrace.Below(origin, GroundReach, origin);
                    if (floor != origin) grounded++;
                    BloodDecal decal = null;
                    // A failed fetch stops the whole pour. Puddles already placed in earlier
                    // iterations stay, and no first-pour report is written.
                    if (!pool.TryGetInstance(aura.decalPrefab.gameObject, ref decal) ||
                        decal == null) { ReportNoPool(); return; }
                    // Pointing the decal's forward down lays it flat onto the floor below.
                    decal.transform.SetLocalPositionAndRotation(floor, Quaternion.LookRotation(Vector3.down));
                    decal.gameObject.SetActive(true);
                    // Setup comes after activation and gives the decal the water aura at scale 1.
                    decal.Setup(aura, 1f);
                    placed++;
                    sample = decal;
                }
                // Logs placed and grounded counts against the asked count, with the last decal
                // placed as a sample.
                ReportFirstPour(mark, count, placed, grounded, sample);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("A spell could not pour " + mark + ": " + ex.Message);
            }
        }

        // Only a soak has a liquid of its own: the water effect, built on first use.
        private static bool TryAuraOf(MarkKind mark, out BloodEffectData aura)
        {
            aura = null;
            if (mark != MarkKind.Soak) return false;
            // When BuildWater fails, _water stays null, so the build is tried again on every Soak
            // pour until it succeeds.
            if (_water == null) BuildWater();
            aura = _water;
            return aura != null;
        }

        /// <summary>
        /// Warns once per run. Pours keep returning early at the fetch, but only the first failure
        /// writes to the log.
        /// </summary>
        private static void ReportNoPool()
        {
            if (_reportedNoPool) return;
            _reportedNoPool = true;
            Plugin.Log.LogWarning("The blood decal prefab is not registered with the pool, so spells can lay no liquid of their own. Reactions still spend their marks and still draw.");
        }

        private static bool _reportedNoPool;
        private static bool _reportedPour;

        /// <summary>
        /// Runs only for the first pour of the run. Later calls return at the flag.
        /// </summary>
        private static void ReportFirstPour(MarkKind mark, int asked, int placed, int grounded,
            BloodDecal sample)
        {
            if (_reportedPour) return;
            _reportedPour = true;
            // A sample of the first pour: whether the placed decal has a live trigger,
            // how far it reaches, and what it applies.
            bool onoff = sample != null && sample.gameObject.activeInHierarchy &&
                sample.trigger != null && sample.trigger.enabled;
            // The trigger radius is printed with up to two decimals, so 1.5 reads "1.5m".
            string reach = sample != null && sample.trigger != null
                ? sample.trigger.radius.ToString("0.##") + "m" : "no trigger";
            Plugin.Log.LogInfo(mark + " poured: asked " + asked + ", placed " + placed +
                ", found a floor under " + grounded + "; " +
                "trigger " + (onoff ? "on" : "OFF") + " reaching " + reach + " on prefab '" +
                (sample != null ? sample.name : "none") + "'" +
                (sample != null && sample.data != null
                    ? ", " + sample.data.value.ToString("0.#") + " every " +
                      sample.data.period.ToString("0.##") + "s"
                    : ", with no aura on the decal"));
        }

        // Water takes the poison liquid's effect as its body and another aura's prefab
        // where the game has one.
        private static void BuildWater()
        {
            try
            {
                // On any missing piece this logs once, leaves _water null and returns.
                BloodProjectileSystemNEW system = StaticInstance<BloodProjectileSystemNEW>.Instance;
                if (system == null || system.bloodEffectData == null)
                {
                    ReportMissing("the blood projectile system is not present");
                    return;
                }
                int donor = (int)DecalType.Acid;
                if (donor >= system.bloodEffectData.Length || system.bloodEffectData[donor] == null)
                {
                    ReportMissing("there is no corrosive aura to take a decal from");
                    return;
                }
                // The Water entry supplies only the decal prefab. When it is absent, Clone falls
                // back to the acid donor's prefab.
                BloodEffectData art = Aura(system, DecalType.Water);
                _water = Clone(system.bloodEffectData[donor], art, WaterStatus());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Water could not be prepared: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null for an index outside the table rather than throwing.
        /// </summary>
        private static BloodEffectData Aura(BloodProjectileSystemNEW system, DecalType type)
        {
            int index = (int)type;
            return index >= 0 && index < system.bloodEffectData.Length ? system.bloodEffectData[index] : null;
        }

        private static EntityAttribute WaterStatus()
        {
            return AssetAccess.GetAsset(EntityAttributes.Wet);
        }

        /// <summary>
        /// Builds a new BloodEffectData. Drop, trail and overlap settings come from the donor, the
        /// prefab comes from art when present, and the colour and material are the water tint.
        /// </summary>
        private static BloodEffectData Clone(BloodEffectData donor, BloodEffectData art, EntityAttribute status)
        {
            BloodEffectData clone = ScriptableObject.CreateInstance<BloodEffectData>();

            clone.bloodType = donor.bloodType;
            clone.trailMaterial = donor.trailMaterial;
            // Gets a copy of the material with its colours tinted. The donor's own material is not
            // handed over.
            clone.decalMaterial = WaterMaterial(donor.decalMaterial);
            clone.decalPrefab = (art ?? donor).decalPrefab;
            // Light blue rather than the donor's colour.
            clone.bloodColor = Tint;
            clone.bloodDropSize = donor.bloodDropSize;
            clone.decalOverlapRadius = donor.decalOverlapRadius;
            // Puddles start shrinking after 12 s and are gone 4 s later, about 16 s in all.
            clone.shrinkDelay = 12f;
            clone.shrinkDuration = 4f;
            clone.statusToApply = status;
            if (status != null)
            {
                // Applies 15 of the status every 0.5 s within 1 m, which is 30 per second. A
                // nonzero value also lets ConsumePools accept these puddles, since it skips any
                // pool whose value is 0.
                clone.value = 15f;
                clone.period = 0.5f;
                clone.radius = 1f;
                clone.initialDelay = 0f;
                clone.duration = 0f;
            }

            return clone;
        }

        // A material the mod owns: the donor's asset belongs to the game, and tinting it
        // would change every later puddle made from it.
        private static Material WaterMaterial(Material donor)
        {
            if (donor == null) return null;
            // The Material copy constructor gives a separate material that can be tinted without
            // changing the donor.
            Material water = new Material(donor);
            Shader shader = donor.shader;
            string tinted = string.Empty;
            string all = "the shader could not be read";
            if (shader != null)
            {
                System.Text.StringBuilder every = new System.Text.StringBuilder();
                System.Text.StringBuilder colours = new System.Text.StringBuilder();
                // count holds the property count and p walks it. Every colour property gets the tint,
                // not just the first.
                for (int count = shader.GetPropertyCount(), p = 0; p < count; p++)
                {
                    // Every property is listed as "name:type", so the once-only log can show the
                    // full set when no colour is found.
                    string property = shader.GetPropertyName(p);
                    ShaderPropertyType kind = shader.GetPropertyType(p);
                    if (every.Length > 0) every.Append(", ");
                    every.Append(property).Append(':').Append(kind);
                    if (kind != ShaderPropertyType.Color) continue;
                    // Every colour property is set to Tint, whatever its name.
                    water.SetColor(property, Tint);
                    if (colours.Length > 0) colours.Append(", ");
                    colours.Append(property);
                }
                all = every.Length > 0 ? every.ToString() : "no properties at all";
                tinted = colours.Length > 0 ? colours.ToString() : string.Empty;
            }
            // The material details are logged only for the first water material built.
            if (!_reportedMaterial)
            {
                _reportedMaterial = true;
                Plugin.Log.LogInfo("Water borrows the decal material '" + donor.name +
                    "' on shader '" + (shader != null ? shader.name : "none") + "'. " +
                    (tinted.Length > 0
                        ? "Tinted: " + tinted + "."
                        : "It exposes no colour property, so the puddle keeps the donor's colour. " +
                          "Every property: [" + all + "]"));
            }
            return water;
        }

        private static bool _reportedMaterial;

        // Drop 0 lands where the mark lands; the rest fan out around it, between 0.5 m
        // and 1.4 m away.
        private static Vector3 Offset(uint seed, int index)
        {
            // Mixes seed and index into a hash: the low 16 bits set the heading and bits 16 to 23
            // set the distance. Integer arithmetic wraps rather than failing.
            uint mix = seed * 2246822519u + (uint)(index * 668265263);
            mix ^= mix >> 13;
            float heading = (mix & 0xFFFF) / (float)0xFFFF * Mathf.PI * 2f;
            // Drop 0 stays at distance 0. For the others, a byte of 0 gives 0.5 m, 255 gives 1.4
            // m, and 128 gives 0.5 + 128/255 × 0.9 ≈ 0.95 m.
            float reach = index == 0 ? 0f : 0.5f + ((mix >> 16) & 0xFF) / (float)0xFF * 0.9f;
            return new Vector3(Mathf.Cos(heading) * reach, 0f, Mathf.Sin(heading) * reach);
        }

        // ---- Sweeping the reaction away ----

        private static bool _poolMaskResolved;
        /// <summary>
        /// Valid only once _poolMaskResolved is true.
        /// </summary>
        private static int _poolMask;
        // The factor a drop's velocity is scaled by before it is spawned.
        private const float SpawnSpeedScale = 50f;
        /// <summary>
        /// Light blue at 85% alpha, used both as the clone's blood colour and on every colour
        /// property of the water material.
        /// </summary>
        private static readonly Color Tint = new Color(0.42f, 0.62f, 0.72f, 0.85f);
        /// <summary>
        /// Shared buffer for every sweep. A sweep finds at most 256 colliders, and results beyond
        /// that are dropped.
        /// </summary>
        private static readonly Collider[] Overlap = new Collider[256];

        // Mask from the layers the decal prefabs' colliders sit on, not hardcoded.
        private static int PoolMask()
        {
            // A resolved mask is cached and reused.
            if (_poolMaskResolved) return _poolMask;
            int mask = 0;
            try
            {
                BloodProjectileSystemNEW system = StaticInstance<BloodProjectileSystemNEW>.Instance;
                if (system != null && system.bloodEffectData != null)
                {
                    for (int type = 0; type < system.bloodEffectData.Length; type++)
                    {
                        BloodEffectData data = system.bloodEffectData[type];
                        if (data == null || data.decalPrefab == null) continue;
                        Collider[] colliders = data.decalPrefab.GetComponentsInChildren<Collider>(true);
                        for (int i = 0; i < colliders.Length; i++)
                            mask |= 1 << colliders[i].gameObject.layer;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The pool layer mask could not be read: " + ex.Message);
            }
            // No colliders found means -1, all layers, and nothing is cached, so the next sweep
            // reads the prefabs again.
            if (mask == 0) return -1;
            _poolMask = mask;
            _poolMaskResolved = true;
            // For example, colliders on layers 9 and 13 give 512 + 8192 = 8704.
            Plugin.Log.LogInfo("Pool sweeps are masked to layer(s) " + LayerNames(mask) + ", read off the decal prefabs.");
            return mask;
        }

        private static string LayerNames(int mask)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int layer = 0; layer < 32; layer++)
            {
                if ((mask & (1 << layer)) == 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                string name = LayerMask.LayerToName(layer);
                // Unnamed layers are printed as their number.
                sb.Append(string.IsNullOrEmpty(name) ? layer.ToString() : name);
            }
            return sb.Length > 0 ? sb.ToString() : "none";
        }

        /// <summary>
        /// Collects the pools within <paramref name="radius"/> of a point that apply
        /// <paramref name="mark"/>'s status, retires each, and records where it stood.
        /// </summary>
        internal static int ConsumePools(Vector3 point, float radius, MarkKind mark, List<Vector3> found)
        {
            // The caller's list is cleared first, so it can be reused between sweeps.
            found.Clear();
            EntityAttributes status = SpellMarks.ToStatus(mark);
            // A mark with no status, or a zero or negative radius, finds nothing.
            if (status == EntityAttributes.UNSET || radius <= 0f) return 0;
            try
            {
                // Triggers are included because the puddles' colliders may be triggers.
                int count = Physics.OverlapSphereNonAlloc(point, radius, Overlap, PoolMask(),
                    QueryTriggerInteraction.Collide);
                // A full buffer is reported once, since pools past slot 256 were not collected.
                if (count >= Overlap.Length && !_reportedOverlapLimit)
                {
                    _reportedOverlapLimit = true;
                    Plugin.Log.LogWarning("A pool sweep filled all " + Overlap.Length + " slots at radius " +
                        radius.ToString("0.#") + ", with the mask already applied. Pools beyond " +
                        "that were not set off.");
                }
                for (int i = 0; i < count; i++)
                {
                    Collider hit = Overlap[i];
                    if (hit == null) continue;
                    // The BloodDecal may sit above the collider in the hierarchy, so the search
                    // goes up through the parents.
                    BloodDecal decal = hit.GetComponentInParent<BloodDecal>();
                    if (decal == null || decal.data == null || decal.data.statusToApply == null) continue;
                    if (decal.data.statusToApply.id != status) continue;
                    // A pool that applies nothing is not one of these, even where it
                    // shares the status.
                    if (decal.data.value == 0f) continue;
                    // The position is recorded before Retire deactivates the decal.
                    found.Add(decal.transform.position);
                    Retire(decal);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("A spell could not gather " + mark + " pools: " + ex.Message);
            }
            // Returns the number of positions collected. After an exception this still counts the
            // pools retired before it.
            return found.Count;
        }

        // Deactivated first so it stops acting at once, then handed back to the pool
        // if it came from one.
        private static void Retire(BloodDecal decal)
        {
            // The decal is always deactivated. Only objects that really came from the pool are
            // released back to it.
            decal.gameObject.SetActive(false);
            AutoPooledObject pooled = decal.poolReference;
            if (pooled != null && pooled.actuallyPooled && pooled.poolType == AutoPool.Types.POOL)
            {
                StaticInstance<AutoPool>.Instance.ReleaseInstance(pooled);
            }
        }

        // Each drop flung outward in a ring around the spill, with a small upward push.
        private static Vector3 Scatter(uint seed, int index)
        {
            // For each seed and index, the result is fixed. The low 16 bits set the heading round
            // the ring and bits 16 to 23 set the speed.
            uint mix = seed * 2654435761u + (uint)(index * 40503);
            mix ^= mix >> 15;
            float heading = (mix & 0xFFFF) / (float)0xFFFF * Mathf.PI * 2f;
            // Horizontal speed ranges from 1.8 at byte 0 to 3.6 at 255, with a fixed upward 1.2.
            // After the ×50 scale that is 90 to 180 sideways and 60 up.
            float reach = 1.8f + ((mix >> 16) & 0xFF) / (float)0xFF * 1.8f;
            return new Vector3(Mathf.Cos(heading) * reach, 1.2f, Mathf.Sin(heading) * reach) * SpawnSpeedScale;
        }

        /// <summary>
        /// Logs the first reason only. Any later failure stays silent for the rest of the run.
        /// </summary>
        private static void ReportMissing(string reason)
        {
            if (_reportedMissing) return;
            _reportedMissing = true;
            Plugin.Log.LogWarning("Spells will spill no liquid: " + reason + ".");
        }
    }
}
