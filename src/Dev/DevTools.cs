using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using UnholyRites.Rendering;
using UnholyRites.Spells;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UnholyRites.Dev
{
    /// <summary>
    /// Development switches and the two on-screen panels that let one spell program or one
    /// sound be exercised at a time, without going out and unlocking anything.
    ///
    /// These are gated twice: on <c>DeveloperMode</c> in the configuration, and on the save's
    /// own cheats flag. Either switch being off makes every key here do nothing.
    /// </summary>
    internal static class DevTools
    {
        /// <summary>
        /// Starts false, so nothing is announced until the tools are first armed.
        /// </summary>
        private static bool _lastEnabled;
        /// <summary>
        /// Ensures the message about the tools going away is logged only after they have been
        /// armed.
        /// </summary>
        private static bool _reported;

        /// <summary>
        /// Re-read on every use, because the save that carries the flag is created after the
        /// plugin has loaded.
        /// </summary>
        internal static bool Enabled
        {
            get
            {
                // The configuration is checked first, so the save is never read while the setting
                // is off.
                if (Plugin.DeveloperMode == null || !Plugin.DeveloperMode.Value)
                {
                    return false;
                }
                try
                {
                    var save = SulfurSaveState.active;
                    return save != null && save.CHEATS_ENABLED;
                }
                catch (System.Exception)
                {
                    // A failure reading the save counts as the tools being off.
                    return false;
                }
            }
        }

        /// <summary>
        /// False while the tools are disarmed, even if a panel is still marked visible.
        /// </summary>
        internal static bool CapturingInput => Enabled && (Sounds.Visible || Spells.Visible);

        internal static void Tick()
        {
            // Read once, so the change check and the keys agree within a frame.
            var enabled = Enabled;
            if (enabled != _lastEnabled)
            {
                _lastEnabled = enabled;
                Announce(enabled);
                if (!enabled)
                {
                    // Dev mode going away must not leave a panel holding the keyboard.
                    Sounds.Close();
                    Spells.Close();
                }
            }

            if (!enabled)
            {
                return;
            }

            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            // While a name is being typed, the letters belong to the name.
            if (Spells.Typing)
            {
                return;
            }

            // Each press acts once; holding the key does not repeat the action.
            if (keyboard.hKey.wasPressedThisFrame)
            {
                Plugin.Session?.CyclePreset();
            }
            if (keyboard.jKey.wasPressedThisFrame)
            {
                VoxelLooks.Cycle();
            }
            if (keyboard.kKey.wasPressedThisFrame)
            {
                Combat.SoundCatalog.Next();
            }
            if (keyboard.lKey.wasPressedThisFrame)
            {
                Sounds.Toggle();
            }
            if (keyboard.pKey.wasPressedThisFrame)
            {
                Spells.Toggle();
            }
        }

        internal static void Draw()
        {
            // Checked here as well, so a panel is not drawn in a frame where the tools have gone
            // away before Tick closed it.
            if (!Enabled)
            {
                return;
            }
            Sounds.Draw();
            Spells.Draw();
        }

        /// <summary>
        /// Whether G is down, for the debug cast path, which casts without a staff in the
        /// hand.
        /// </summary>
        internal static bool DebugCastHeld()
        {
            if (!Enabled)
            {
                return false;
            }
            var keyboard = Keyboard.current;
            // Unlike the toggles, this stays true for every frame the key is held.
            return keyboard != null && keyboard.gKey.isPressed;
        }

        /// <summary>
        /// Logs the keys when the tools are armed, and why they went away once they had
        /// been armed before.
        /// </summary>
        private static void Announce(bool enabled)
        {
            if (enabled)
            {
                _reported = true;
                Plugin.Log.LogInfo("Developer tools armed: H cycles test programs, J cycles the voxel look, K steps the sound catalogue, "
                                 + "L opens the sound workbench, P opens the spell workbench, G casts without a staff.");
                return;
            }

            if (!_reported)
            {
                return;
            }

            // With the setting on, the save's flag is what turned the tools off.
            var configured = Plugin.DeveloperMode != null && Plugin.DeveloperMode.Value;
            Plugin.Log.LogInfo(configured
                ? "Developer tools are disarmed: this save was not started with cheats enabled."
                : "Developer tools are disarmed: DeveloperMode is off in the configuration.");
        }

        /// <summary>
        /// Both panels are created once, with the class, and live for the session.
        /// </summary>
        private static readonly SoundBrowserPanel Sounds = new SoundBrowserPanel();
        private static readonly SpellBenchPanel Spells = new SpellBenchPanel();
    }
}
