using System;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using Sonity;
using Sonity.Internal;
using UnholyRites.Spells;
using Unity.Mathematics;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// The game's own sounds, and nothing else: no audio asset ships with the mod.
    /// Each element gets two:
    ///
    /// -shot, the projectile effect's shot sound, played at the caster;
    /// -impact, the same definition's impact sound, played at the point of
    ///  arrival. Blasts arrive with the game's explosion sound, and when nothing
    ///  else has a sound the surface that was hit is heard instead.
    /// </summary>
    internal static class SpellAudio
    {
        // The number of projectile effect definitions the mod expects; only reported.
        private const int ExpectedDefinitions = 37;

        private static bool _reportedInventory;
        private static bool _reportedFailure;

        internal static void Cast(ElementKind element, float3 position, float power)
        {
            // The sound plays at the given position and scales with power.
            Play(Departure(element), position, power);
        }

        internal static void Chant(ElementKind element, float3 position, float power) { Play(Departure(element), position, power); }

        private static SoundEvent Departure(ElementKind element)
        {
            // Dark departs with a status activation sound when the game has one,
            // otherwise with its projectile effect's shot sound.
            if (element == ElementKind.Dark)
            {
                // Dark first tries this status definition's activation sound; null falls through
                // to the shot sound.
                SoundEvent own = AttributeSound((EntityAttributes)32, false);
                if (own != null) return own;
            }
            ElementKind played = element;
            // Explosive departs with Fire's shot sound.
            if (element == ElementKind.Explosive) played = ElementKind.Fire;
            ProjectileEffectDefinition definition = Definition(played);
            return definition == null ? null : definition.soundEventShot;
        }

        /// <summary>
        /// A status definition's loop or activation sound, by the index of its
        /// attribute.
        /// </summary>
        internal static SoundEvent AttributeSound(EntityAttributes id, bool loop)
        {
            try
            {
                AsyncAssetLoading assets = StaticInstance<AsyncAssetLoading>.Instance;
                if (assets == null || assets.assetSets == null || assets.assetSets.attributeEffects == null)
                    return null;
                AttributeEffect[] defs = assets.assetSets.attributeEffects;
                int i = (int)id;
                // An id outside the loaded array, or an empty slot, gives null rather than an
                // exception.
                if (i < 0 || i >= defs.Length || defs[i] == null)
                    return null;
                return loop ? defs[i].loopEvent : defs[i].activateEvent;
            }
            catch (Exception ex)
            {
                Report(ex);
                return null;
            }
        }

        internal static void Impact(ElementKind element, SpellVoice voice, float3 position, float power,
                                    Collider surface = null)
        {
            try
            {
                SoundEvent sound = Arrival(element, voice);
                // The surface is heard only when the spell itself has no arrival sound.
                if (sound == null)
                    sound = SurfaceSound(surface);
                Play(sound, position, power);
            }
            catch (Exception ex)
            {
                Report(ex);
            }
        }

        /// <summary>
        /// What arrival sounds like: the explosion's for a blast or an explosive,
        /// else the element's impact sound, else its shot sound.
        /// </summary>
        private static SoundEvent Arrival(ElementKind element, SpellVoice voice)
        {
            if (voice == SpellVoice.Blast || element == ElementKind.Explosive)
            {
                // If the explosion sound is missing, an explosive falls through to its own
                // element's definition, not Fire's.
                SoundEvent explosion = Explosion((ExplosionTypes)2);
                if (explosion != null)
                    return explosion;
            }
            ProjectileEffectDefinition definition = Definition(element);
            if (definition == null)
                return null;
            // Impact first, shot as fallback; null only when the definition has neither.
            return definition.soundEventImpact != null ? definition.soundEventImpact : definition.soundEventShot;
        }

        private static SoundEvent Explosion(ExplosionTypes type)
        {
            AsyncAssetLoading assets = StaticInstance<AsyncAssetLoading>.Instance;
            if (assets == null || assets.assetSets == null || assets.assetSets.explosionDefinitions == null)
                return null;
            ExplosionDefinition[] defs = assets.assetSets.explosionDefinitions;
            int i = (int)type;
            if (i < 0 || i >= defs.Length || defs[i] == null)
                return null;
            return defs[i].soundEventExplosion;
        }

        /// <summary>
        /// The bullet impact sound of the material the surface is made of, read
        /// through the game's material settings. Without a surface, or with one
        /// the game does not know, the default material is used.
        /// </summary>
        private static SoundEvent SurfaceSound(Collider surface)
        {
            AsyncAssetLoading assets = StaticInstance<AsyncAssetLoading>.Instance;
            if (assets == null || assets.materialSettings == null)
                return null;
            int index = MaterialIndex(assets, surface);
            // Also guards a default index that lies outside the settings.
            if (index < 0 || index >= assets.materialSettings.Count)
                return null;
            MaterialSetting setting = assets.materialSettings[index];
            return setting != null ? setting.soundImpactBullet : null;
        }

        internal static void Hit(ElementKind element, SpellVoice voice, float3 position, float power)
        {
            // No surface fallback here: when Arrival has nothing, the hit is silent.
            Play(Arrival(element, voice), position, power);
        }

        internal static void Tick(ElementKind element, SpellVoice voice, float3 position, float power)
        {
            Play(Arrival(element, voice), position, power);
        }

        private static void Play(SoundEvent sound, float3 position, float power)
        {
            if (sound == null)
                return;
            try
            {
                GameManager manager = StaticInstance<GameManager>.Instance;
                if (manager == null)
                    return;
                // Null scaling plays the sound as authored.
                SoundParameterInternals[] scaling = Scaling(power);
                if (scaling == null)
                    sound.PlayAtPosition(manager.transform, new Vector3(position.x, position.y, position.z));
                else
                    sound.PlayAtPosition(manager.transform, new Vector3(position.x, position.y, position.z), scaling);
            }
            catch (Exception ex)
            {
                Report(ex);
            }
        }

        /// <summary>
        /// Power made audible: a stronger spell is louder, lower and carries
        /// further. Three Sonity parameters move together:
        ///
        /// -volume in decibels;
        /// -pitch in semitones, lower for more power;
        /// -distance scale, how far the sound carries.
        ///
        /// Returns null when scaling is switched off or power is close to 1, so the
        /// sound plays as authored.
        /// </summary>
        internal static SoundParameterInternals[] Scaling(float power)
        {
            float applied = Plugin.SoundPowerScaling.Value;
            if (applied <= 0f)
                return null;
            // Power is clamped to 0.25..8, so steps runs from -2 to 3 times the setting. With
            // setting 1, power 2 gives steps 1: +6 dB, -4 semitones, distance 2.
            float steps = math.log2(math.clamp(power, 0.25f, 8f)) * applied;
            // With setting 1, a power within about 1.4% of 1 plays as authored.
            if (math.abs(steps) < 0.02f)
                return null;
            // Each value has its own clamp: power 8 gives 18 dB, -12 semitones and distance 8,
            // held to 9, -7 and 3.5; power 0.5 gives distance 0.5, raised to 0.7.
            return new SoundParameterInternals[]
            {
                new SoundParameterVolumeDecibel(math.clamp(6f * steps, -8f, 9f), UpdateMode.Continuous),
                new SoundParameterPitchSemitone(math.clamp(-4f * steps, -7f, 4f), UpdateMode.Continuous),
                new SoundParameterDistanceScale(math.clamp(math.exp2(steps), 0.7f, 3.5f)),
            };
        }

        private static ProjectileEffectDefinition Definition(ElementKind element)
        {
            try
            {
                AsyncAssetLoading assets = StaticInstance<AsyncAssetLoading>.Instance;
                if (assets == null || assets.assetSets == null || assets.assetSets.projectileEffects == null)
                    return null;
                // Reached only once definitions exist, so the inventory logs the first time they
                // are available.
                ReportOnce(assets);
                int mapped = (int)SpellDamage.ToProjectileEffect(element);
                ProjectileEffectDefinition[] defs = assets.assetSets.projectileEffects;
                // An element that maps outside the loaded definitions has no sound.
                return mapped >= 0 && mapped < defs.Length ? defs[mapped] : null;
            }
            catch (Exception ex)
            {
                Report(ex);
                return null;
            }
        }

        /// <summary>
        /// The collider's physic material as an index into the material settings;
        /// anything unknown falls back to the default index.
        /// </summary>
        private static int MaterialIndex(AsyncAssetLoading assets, Collider surface)
        {
            // Not range-checked here; SurfaceSound checks it against the settings.
            int outside = assets.defaultPhysicMaterialIndex;
            if (surface == null || assets.physicMaterials == null)
                return outside;
            // The physic material's position in physicMaterials is used directly as an index into
            // materialSettings.
            int index = assets.physicMaterials.IndexOf(surface.sharedMaterial);
            if (index < 0 || assets.materialSettings == null || index >= assets.materialSettings.Count)
                return outside;
            return index;
        }

        private static void ReportOnce(AsyncAssetLoading assets)
        {
            if (_reportedInventory)
                return;
            // Set before reporting, so a report that throws is not tried again.
            _reportedInventory = true;
            try
            {
                ProjectileEffectDefinition[] defs = assets.assetSets.projectileEffects;
                System.Text.StringBuilder sb = new System.Text.StringBuilder("Spell audio, per element: ");
                foreach (ElementKind element in Enum.GetValues(typeof(ElementKind)))
                {
                    int mapped = (int)SpellDamage.ToProjectileEffect(element);
                    ProjectileEffectDefinition d = mapped >= 0 && mapped < defs.Length ? defs[mapped] : null;
                    sb.Append(element).Append('=');
                    if (d == null) { sb.Append("no definition; "); continue; }
                    sb.Append(d.soundEventShot != null ? "shot" : "no-shot").Append('/')
                      .Append(d.soundEventImpact != null ? "impact" : "no-impact").Append("; ");
                }
                sb.Append("materials=").Append(assets.materialSettings != null ? assets.materialSettings.Count : 0)
                  .Append(", definitions=").Append(defs.Length).Append('/').Append(ExpectedDefinitions);
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not report spell audio: " + ex.Message);
            }
        }

        private static void Report(Exception ex)
        {
            if (_reportedFailure)
                return;
            // One flag for every entry point, so only the first failure from any of them is
            // logged.
            _reportedFailure = true;
            Plugin.Log.LogWarning("Spell audio is unavailable and will stay silent: " + ex);
        }
    }
}
