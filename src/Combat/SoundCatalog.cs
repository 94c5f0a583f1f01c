/*
 * Gathers a list of distinct game sounds once and steps through it, playing one entry at a time at
 * the camera. Build walks the loaded asset sets in a fixed order: effects, statuses, explosions,
 * projectiles, materials, the sound bank fields, and then the remaining looping sounds sorted by
 * name. Add drops nulls and any sound already listed, so a shared sound keeps the path of the
 * first source that named it. Ready, Next and Move call Build first; the index-taking methods only
 * check bounds against the list as it stands. _playing records what PlayAt started, so each step
 * can stop it before the next one plays.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Audio;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using Sonity;
using Sonity.Internal;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// A bench for hearing the game's own sounds without playing the game.
    ///
    /// The catalogue is gathered once from what the game has already loaded:
    /// projectile effects, statuses, explosions, projectiles, materials, a set of
    /// sound bank fields, and any other loaded sound that loops. Every entry is a
    /// SoundEvent, the same type the game plays through, so auditioning one is a
    /// single Play call.
    ///
    /// Each step stops what the previous step started and plays the next entry
    /// once, at the camera.
    /// </summary>
    internal static class SoundCatalog
    {
        // The fields of PerfectRandom.Sulfur.Core.Audio.SoundBank that are sounds.
        // Looked up by name, so a renamed field is simply skipped.
        private static readonly string[] BankFields = new string[]
        {
            "soundImpactRicochet",
            "soundImpactHitCrit",
            "soundUiWeaponOilEnchant",
            "soundUiQuestComplete",
            "soundUiPositiveServiceConfirm",
            "soundUiDurabilityApparelBreak",
            "soundUiOptionsMenuOpen",
            "soundUiOptionsMenuClose",
            "soundUiGenericInventoryUp",
            "soundUiGenericInventoryDown",
            "soundLadderStep",
            "soundWaterSplashBig",
            "soundWaterSplashMedium",
            "soundWaterSplashSmall",
            "soundWaterSplashCasing",
            "soundWaterSplashProjectile",
        };

        /// <summary>
        /// One catalogue row: a readable path such as "effect/&lt;name&gt;/shot" built by the
        /// collectors, and the sound it names.
        /// </summary>
        private struct Entry
        {
            public string Path;
            public SoundEvent Sound;
        }

        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Indices started through PlayAt and not yet stopped; as a set, an index played twice is
        /// still recorded only once.
        /// </summary>
        private static readonly HashSet<int> _playing = new HashSet<int>();
        /// <summary>
        /// Set before collection runs, so a build that throws part-way is never retried and the
        /// partial list is what gets browsed.
        /// </summary>
        private static bool _built;
        /// <summary>
        /// -1 means no entry has been visited; Ready moves it to 0, and the first Move(1) from -1
        /// lands on index 0.
        /// </summary>
        private static int _cursor = -1;
        /// <summary>
        /// Starts at int.MinValue so the first Next always reads the setting; afterwards a jump
        /// happens only when the setting changes, and later steps carry on from there instead of
        /// jumping back.
        /// </summary>
        private static int _appliedJump = int.MinValue;

        internal static int Count => Entries.Count;
        internal static int Cursor => _cursor;

        /// <summary>
        /// Builds the list once, when the game has loaded far enough to have one.
        /// </summary>
        internal static bool Ready()
        {
            // False while the game's assets are missing, or when the build found no sounds.
            if (!Build())
                return false;
            if (_cursor < 0)
                _cursor = 0;
            return true;
        }

        /// <summary>
        /// One step forwards. When the SoundBrowseFrom setting has changed, the
        /// step lands on the index it names instead.
        /// </summary>
        internal static void Next()
        {
            if (!Build())
                return;
            // A value that has changed but lies out of range is still recorded, so it is ignored
            // until the setting changes again.
            if (Plugin.SoundBrowseFrom.Value != _appliedJump)
            {
                _appliedJump = Plugin.SoundBrowseFrom.Value;
                // One before the target because Move(1) follows: a setting of 12 sets the cursor
                // to 11, and index 12 plays.
                if (_appliedJump >= 0 && _appliedJump < Entries.Count)
                    _cursor = _appliedJump - 1;
            }
            Move(1);
        }

        internal static void Move(int delta)
        {
            if (!Build())
                return;
            // Stopping first means only the newly chosen entry is heard.
            StopAllPlayed();
            // Wraps in both directions: C# % keeps the dividend's sign, so Count is added and the
            // modulo taken again. With 10 entries, cursor 0 and delta -1: (-1 % 10 + 10) % 10 = 9.
            // Build returning true guarantees Count is not zero here.
            _cursor = ((_cursor + delta) % Entries.Count + Entries.Count) % Entries.Count;
            Announce(_cursor);
            PlayAt(_cursor, null);
        }

        internal static bool TryDescribe(int index, out string path, out string asset,
                                         out float length, out bool loops)
        {
            // Outputs are set before the range check so they hold defined values when false is
            // returned.
            path = null; asset = null; length = 0f; loops = false;
            if (index < 0 || index >= Entries.Count)
                return false;
            Entry e = Entries[index];
            path = e.Path;
            asset = e.Sound != null ? e.Sound.name : "?";
            // If Sonity throws while measuring, length and loops keep 0 and false, and the entry
            // still counts as described.
            try { length = e.Sound.GetMaxLength(); loops = e.Sound.GetContainsLoop(); }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Plays one entry at the camera, the way the browse does. Kept separate
        /// from Move so a caller can audition with parameters.
        /// </summary>
        internal static void PlayAt(int index, SoundParameterInternals[] parameters)
        {
            if (index < 0 || index >= Entries.Count)
                return;
            // Recorded before playing, so the next step also tries to stop an entry whose play
            // failed.
            _playing.Add(index);
            Play(Entries[index].Sound, parameters);
        }

        internal static void StopAt(int index)
        {
            if (index < 0 || index >= Entries.Count)
                return;
            // Removed before the stop is attempted, so a stop that throws is logged once and not
            // retried.
            _playing.Remove(index);
            try { Entries[index].Sound.StopEverywhere(false); }
            catch (Exception ex) { Plugin.Log.LogWarning("That sound could not be stopped: " + ex.Message); }
        }

        internal static void SilenceGame()
        {
            // Tracking is cleared first, so the set is empty even when stopping fails or no
            // SoundManager exists.
            _playing.Clear();
            try
            {
                SoundManager manager = SoundManager.Instance;
                if (manager != null)
                    manager.StopEverything(false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not silence the game: " + ex.Message);
            }
        }

        internal static void StopAllPlayed()
        {
            if (_playing.Count == 0)
                return;
            // Copied to an array because StopAt removes from _playing, and changing a HashSet
            // while enumerating it throws.
            int[] indices = new int[_playing.Count];
            _playing.CopyTo(indices);
            for (int i = 0; i < indices.Length; i++)
                StopAt(indices[i]);
            _playing.Clear();
        }

        private static bool Build()
        {
            // After the first full attempt, the answer depends only on whether anything was
            // collected.
            if (_built)
                return Entries.Count > 0;

            AsyncAssetLoading assets = StaticInstance<AsyncAssetLoading>.Instance;
            // _built stays false on this path, so a later call tries again once assets exist.
            if (assets == null || assets.assetSets == null)
            {
                Plugin.Log.LogInfo("The game has not finished loading its assets, " +
                                   "so there is nothing to audition yet. Try again once a level is up.");
                return false;
            }
            _built = true;
            try
            {
                // One set shared by every collector, which is why collection order decides which
                // path a shared sound is listed under.
                HashSet<SoundEvent> seen = new HashSet<SoundEvent>();
                CollectEffects(assets, seen);
                CollectAttributes(assets, seen);
                CollectExplosions(assets, seen);
                CollectProjectiles(assets, seen);
                CollectMaterials(assets, seen);
                CollectBank(seen);
                // Looping scene sounds come last, so their shifting indices never move the stable
                // entries before them.
                CollectLoadedLoops(seen);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The sound catalogue is incomplete: " + ex);
            }
            // Counted over the finished list, whichever collector added each entry.
            int loops = CountLoops();
            Plugin.Log.LogInfo("Sound catalogue built: " + Entries.Count + " distinct sounds, " + loops +
                               " of them looping. Indices under 'scene/' come from whatever this level has " +
                               "loaded and are not stable between levels; everything before them is. " +
                               "Browse key steps, Testing/SoundBrowseFrom jumps.");
            return Entries.Count > 0;
        }

        private static void CollectEffects(AsyncAssetLoading assets, HashSet<SoundEvent> seen)
        {
            ProjectileEffectDefinition[] defs = assets.assetSets.projectileEffects;
            if (defs == null)
                return;
            for (int i = 0; i < defs.Length; i++)
            {
                ProjectileEffectDefinition d = defs[i];
                if (d == null)
                    continue;
                // The array index is cast to the enum to name it; an index with no declared enum
                // value prints as its number.
                string name = ((ProjectileEffect)i).ToString();
                Add("effect/" + name + "/shot", d.soundEventShot, seen);
                Add("effect/" + name + "/impact", d.soundEventImpact, seen);
                ProjectileEffectBehaviour b = d.trailEffectPrefab;
                if (b != null)
                    Add("effect/" + name + "/loop", b.loopEvent, seen);
            }
        }

        private static void CollectAttributes(AsyncAssetLoading assets, HashSet<SoundEvent> seen)
        {
            AttributeEffect[] defs = assets.assetSets.attributeEffects;
            if (defs == null)
                return;
            for (int i = 0; i < defs.Length; i++)
            {
                AttributeEffect d = defs[i];
                if (d == null)
                    continue;
                // Statuses are named the same way, through the index cast to the attribute enum.
                string name = ((EntityAttributes)(ushort)i).ToString();
                Add("status/" + name + "/loop", d.loopEvent, seen);
                Add("status/" + name + "/activate", d.activateEvent, seen);
            }
        }

        private static void CollectExplosions(AsyncAssetLoading assets, HashSet<SoundEvent> seen)
        {
            ExplosionDefinition[] defs = assets.assetSets.explosionDefinitions;
            if (defs == null)
                return;
            for (int i = 0; i < defs.Length; i++)
            {
                ExplosionDefinition d = defs[i];
                if (d == null)
                    continue;
                // Concatenation calls the enum's ToString, naming the explosion by its index just
                // as above.
                Add("explosion/" + (ExplosionTypes)i, d.soundEventExplosion, seen);
            }
        }

        private static void CollectProjectiles(AsyncAssetLoading assets, HashSet<SoundEvent> seen)
        {
            ProjectileDefinition[] defs = assets.assetSets.projectileTypes;
            if (defs == null)
                return;
            for (int i = 0; i < defs.Length; i++)
            {
                ProjectileDefinition d = defs[i];
                if (d == null)
                    continue;
                string name = ((ProjectileTypes)i).ToString();
                Add("projectile/" + name + "/passby", d.soundPassby, seen);
                Add("projectile/" + name + "/impact", d.soundImpactOverride, seen);
                Add("projectile/" + name + "/playerDamage", d.soundPlayerDamage, seen);
            }
        }

        private static void CollectMaterials(AsyncAssetLoading assets, HashSet<SoundEvent> seen)
        {
            List<MaterialSetting> settings = assets.materialSettings;
            if (settings == null)
                return;
            for (int i = 0; i < settings.Count; i++)
            {
                MaterialSetting m = settings[i];
                if (m == null)
                    continue;
                // Materials are named by their asset name rather than by list position.
                Add("material/" + m.name + "/bullet", m.soundImpactBullet, seen);
                Add("material/" + m.name + "/footstep", m.soundFootstepPlayer, seen);
            }
        }

        /// <summary>
        /// By name, against the declared fields, and only those that hold a
        /// SoundEvent.
        /// </summary>
        private static void CollectBank(HashSet<SoundEvent> seen)
        {
            SoundBank bank = StaticInstance<SoundBank>.Instance;
            if (bank == null)
                return;
            Type soundEventType = typeof(SoundEvent);
            Type bankType = typeof(SoundBank);
            for (int i = 0; i < BankFields.Length; i++)
            {
                // GetField without binding flags finds public fields only; a missing or non-public
                // name returns null and is skipped.
                FieldInfo field = bankType.GetField(BankFields[i]);
                // Fields whose type is neither SoundEvent nor derived from it are skipped.
                if (field == null || !soundEventType.IsAssignableFrom(field.FieldType))
                    continue;
                // An unset field yields null, which Add drops.
                Add("bank/" + BankFields[i], field.GetValue(bank) as SoundEvent, seen);
            }
        }

        /// <summary>
        /// Every loaded sound that loops and is not listed yet.
        /// </summary>
        private static void CollectLoadedLoops(HashSet<SoundEvent> seen)
        {
            // Covers loaded assets that are not in the scene too, so the result depends on what
            // the current level has loaded.
            SoundEvent[] loaded = Resources.FindObjectsOfTypeAll<SoundEvent>();
            if (loaded == null)
                return;
            List<SoundEvent> looping = new List<SoundEvent>();
            for (int i = 0; i < loaded.Length; i++)
            {
                SoundEvent s = loaded[i];
                if (s == null || seen.Contains(s))
                    continue;
                bool loop;
                // A sound whose loop query throws is left out of the catalogue.
                try { loop = s.GetContainsLoop(); }
                catch (Exception) { continue; }
                if (loop)
                    looping.Add(s);
            }
            // Sorted by name, so the order does not depend on load order.
            looping.Sort(delegate(SoundEvent a, SoundEvent b)
            {
                // Ordinal comparison keeps the order independent of culture settings.
                return string.CompareOrdinal(a.name, b.name);
            });
            for (int i = 0; i < looping.Count; i++)
                Add("scene/" + looping[i].name, looping[i], seen);
        }

        private static int CountLoops()
        {
            int n = 0;
            for (int i = 0; i < Entries.Count; i++)
            {
                try { if (Entries[i].Sound.GetContainsLoop()) n++; }
                catch (Exception) { }
            }
            return n;
        }

        private static void Add(string path, SoundEvent sound, HashSet<SoundEvent> seen)
        {
            // seen.Add returns false for a sound already listed, so a duplicate is dropped and
            // keeps its first path.
            if (sound == null || !seen.Add(sound))
                return;
            Entry e = new Entry();
            e.Path = path;
            e.Sound = sound;
            Entries.Add(e);
        }

        private static void Announce(int index)
        {
            Entry e = Entries[index];
            // Both stay "?" when the Sonity queries throw.
            string length = "?", kind = "?";
            try
            {
                length = e.Sound.GetMaxLength().ToString("0.00") + "s";
                kind = e.Sound.GetContainsLoop() ? "loop" : "one-shot";
            }
            catch (Exception) { }
            // Shows the index against the last index, so with 10 entries the fifth reads "[sound
            // 4/9]".
            Plugin.Log.LogInfo("[sound " + index + "/" + (Entries.Count - 1) + "] " + e.Path + "  " +
                               "asset=" + e.Sound.name + "  " + length + "  " + kind);
        }

        private static void Play(SoundEvent sound, SoundParameterInternals[] parameters)
        {
            if (sound == null)
                return;
            try
            {
                GameManager manager = StaticInstance<GameManager>.Instance;
                Camera camera = Camera.main;
                // The GameManager's transform is the owner passed to the play call, so nothing
                // plays without it.
                if (manager == null)
                    return;
                // Played at the main camera, falling back to the GameManager's own position when
                // no main camera exists.
                Vector3 at = camera != null ? camera.transform.position : manager.transform.position;
                // Null parameters select the overload that plays the sound as authored.
                if (parameters == null)
                    sound.PlayAtPosition(manager.transform, at);
                else
                    sound.PlayAtPosition(manager.transform, at, parameters);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("That sound could not be played: " + ex.Message);
            }
        }
    }
}
