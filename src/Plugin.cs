/*
 * Entry point for a BepInEx plugin. Awake binds every configuration entry, picks the spell text
 * language, declares the staff and scroll content to the content library, applies the Harmony
 * patches and creates the shared SpellSession. Each of these steps sits in its own try block, so a
 * failure is logged and the steps after it still run. Every frame, Update advances the session and
 * the developer tools, then passes the trigger and alt state to the session. OnDestroy undoes the
 * registrations. Other code reads the static properties, so they hold values only once Awake has
 * run.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Branedor.Sulfur.ContentLib;
using UnityEngine;
using UnholyRites.Dev;
using UnholyRites.Rendering;
using UnholyRites.Spells;

namespace UnholyRites
{
    /// <summary>
    /// A soft dependency orders loading after that plugin when it is installed but does not require
    /// it. The hard dependency stops this plugin loading without the content library, and Awake
    /// needs that library because it uses ContentManifest.
    /// </summary>
    [BepInDependency("com.branedor.sulfur.together", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("branedor.sulfur.contentlib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("branedor.sulfur.unholy_rites", "Unholy Rites", "0.1.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Kept so that OnDestroy can remove only the patches this instance applied. It stays null
        /// if Awake never got as far as creating it.
        /// </summary>
        private Harmony? harmony;

        /// <summary>
        /// The null! initialisers only silence the nullable checker. Every one of these properties
        /// is assigned in Awake, and reading one before Awake returns null.
        /// </summary>
        internal static ManualLogSource Log { get; private set; } = null!;
        internal static Plugin? Behaviour { get; private set; }

        /// <summary>
        /// These hold the ConfigEntry objects themselves rather than copies of their values, so
        /// readers that read Value when they use it see edits made while the game runs.
        /// </summary>
        internal static ConfigEntry<int> ProbeInstanceCount { get; private set; } = null!;
        internal static ConfigEntry<float> ProbeInstanceScale { get; private set; } = null!;
        internal static ConfigEntry<float> ProbeRadius { get; private set; } = null!;
        internal static ConfigEntry<string> TestStaffProgram { get; private set; } = null!;
        internal static ConfigEntry<string> ExportPlayerDocs { get; private set; } = null!;
        internal static ConfigEntry<float> VoxelDensity { get; private set; } = null!;
        internal static ConfigEntry<bool> SelfDamage { get; private set; } = null!;

        internal static ConfigEntry<string> ManaDrainOrder { get; private set; } = null!;
        internal static ConfigEntry<string> StaffModelPosition { get; private set; } = null!;
        internal static ConfigEntry<string> StaffModelRotation { get; private set; } = null!;

        internal static ConfigEntry<float> StaffModelScale { get; private set; } = null!;
        internal static ConfigEntry<bool> DeveloperMode { get; private set; } = null!;

        internal static ConfigEntry<string> StaffPoseClip { get; private set; } = null!;

        internal static ConfigEntry<int> SoundBrowseFrom { get; private set; } = null!;
        internal static ConfigEntry<float> SoundPowerScaling { get; private set; } = null!;

        /// <summary>
        /// Stays null when the SpellSession constructor throws. Update checks for that and does
        /// nothing.
        /// </summary>
        internal static SpellSession Session { get; private set; } = null!;

        private void Awake()
        {
            Log = Logger;
            Behaviour = this;

            // BepInEx clamps a value outside the AcceptableValueRange into it, so an InstanceCount
            // of 400000 written in the file is read as 300000.
            ProbeInstanceCount = Config.Bind(
                "RenderProbe", "InstanceCount", 0,
                new ConfigDescription(
                    "Development probe for the rendering slice. Draws this many instances in front of "
                        + "the camera and logs frame, fill and upload timings every two seconds. 0 "
                        + "disables it. Safe to change while the game is running.",
                    new AcceptableValueRange<int>(0, 300_000)));
            ProbeInstanceScale = Config.Bind(
                "RenderProbe", "InstanceScale", 0.15f,
                new ConfigDescription(
                    "Size of a single probe instance, in metres.",
                    new AcceptableValueRange<float>(0.01f, 2f)));
            ProbeRadius = Config.Bind(
                "RenderProbe", "Radius", 6f,
                new ConfigDescription(
                    "Radius of the probe cloud, in metres.",
                    new AcceptableValueRange<float>(0.5f, 50f)));
            TestStaffProgram = Config.Bind(
                "Testing", "StaffProgram", "fireball > split > empower",
                "Used only when no staff is held; a staff in hand always decides what it casts. "
                    + "Spell keys separated by '>' or ','. Available: fireball, frostbolt, venom, meteor, sigil, lightning, "
                    + "split, empower, skyfall, ritual, onhit, onmiss, else, "
                    + "pulse, pierce, concussion, gather, next, brand, hex, "
                    + "stone, sanctuary, radiance, blood, raise, grave_goods. "
                    + "Recompiles when changed.");
            ExportPlayerDocs = Config.Bind(
                "Testing", "ExportPlayerDocs", "",
                "Development aid: set to a folder to write the players' reference pages there "
                    + "(Markdown, English and Chinese, from the mod's own data). Empties itself when "
                    + "done. Needs DeveloperMode.");
            // SettingChanged fires on later changes but not on Bind itself, so a folder that is
            // already in the file at launch does not start an export through this handler.
            ExportPlayerDocs.SettingChanged += (_, __) => PlayerDocsExport.OnRequested();
            VoxelDensity = Config.Bind(
                "Testing", "VoxelDensity", 1f,
                new ConfigDescription(
                    "Multiplies how many voxels make up each projectile. Raise it if a projectile looks "
                        + "sparse or full of holes; tens of thousands of voxels are affordable.",
                    new AcceptableValueRange<float>(0.1f, 8f)));
            SelfDamage = Config.Bind(
                "Gameplay", "SelfDamage", true,
                "Whether your own spells can hurt you. On by default: a spell that can kill you limits "
                    + "absurd staff programs in a way mana cost cannot, which is what lets the system "
                    + "stay this permissive about what may be combined.");

            ManaDrainOrder = Config.Bind(
                "Gameplay", "ManaDrainOrder", "level",
                "How the mana vessel empties: 'level' drains like a liquid, 'spiral' burns from the "
                    + "outside in the way a drum magazine empties.");
            StaffModelPosition = Config.Bind(
                "Staff", "ModelPosition", "0, 0, 0",
                "Where the staff model sits relative to the hand, as 'x, y, z' in metres along the "
                    + "weapon's own right, up and forward. Takes effect immediately, so it can be tuned "
                    + "with the game running.");
            StaffModelRotation = Config.Bind(
                "Staff", "ModelRotation", "-90, 0, 0",
                "How the staff model is turned, as 'x, y, z' in degrees, measured from the direction "
                    + "the weapon points rather than from the bone it hangs on — a bone's axes are "
                    + "whatever its rigger found convenient. The default stands it upright: a gun "
                    + "points forward, a staff is carried.");

            StaffModelScale = Config.Bind(
                "Staff", "ModelScale", 0.4f,
                "Multiplier on the staff's authored size. The staff is mounted where a lighter was "
                    + "held, which is close to the face, so a full-length one fills the screen; the "
                    + "honest fix is to push it away with ModelPosition rather than shrink it, and "
                    + "this default is the placeholder answer until the model is redone.");

            StaffPoseClip = Config.Bind(
                "Developer", "StaffPoseClip", "",
                "Name ending of the Bo staff clip staves are held in, for comparing poses in game. "
                    + "Empty uses the built-in hold.");
            DeveloperMode = Config.Bind(
                "Developer", "DeveloperMode", false,
                "Arms the development tooling: the debug keys and the sound workbench. Also requires "
                    + "the save to have been started with cheats enabled, which is the game's own mark "
                    + "for a run that does not count. Not meant for playing with.");

            SoundBrowseFrom = Config.Bind(
                "Testing", "SoundBrowseFrom", -1,
                "Index for the sound browser to resume from the next time the browse key is pressed. "
                    + "-1 continues from wherever it had got to. The browser logs an index for every "
                    + "sound it plays, and the numbering is stable for a given game version.");

            SoundPowerScaling = Config.Bind(
                "Sound", "PowerScaling", 1f,
                "How strongly a spell's cost changes what it sounds like: louder, lower and audible "
                    + "from further away as it gets more expensive. 0 plays every spell exactly as the "
                    + "game authored it; 1 is the intended curve; above 1 exaggerates it. Takes effect "
                    + "immediately.");

            // The language is chosen once, from the operating system's language. No configuration
            // entry overrides it.
            SpellText.Language = SystemLanguageGuess();

            // The staff and the scrolls are declared on the core's paperwork before its manifest
            // is sealed by the first thing that needs it, which is loading a save. The abilities
            // themselves still wait for the game's own ability registry.
            try
            {
                // If Declare throws, Register, the localisation step and the Sealed subscription
                // are all skipped, and the outer catch logs that there will be no staff or
                // scrolls.
                Content.SpellContent.Declare(Content.ContentBootstrap.Catalog);
                Content.Acquisition.Register();
                // This nested try keeps a localisation failure from skipping the Sealed
                // subscription, so the content still gets built, only with English text.
                try
                {
                    Localization.SpellLocalization.GiveContentTexts();
                }
                catch (Exception ex)
                {
                    Logger.LogError(
                        "Item and enchantment texts were not given; they will show in English: " + ex);
                }
                // OnContentSealed is the handler that runs when the manifest seals. OnDestroy
                // removes it again, so the static event does not keep a reference to it after this
                // plugin is gone.
                ContentManifest.Sealed += Content.ContentBootstrap.OnContentSealed;

                // The manifest never gets sealed when the library faults while finishing, so a
                // declaration can sit there unbuilt with nothing pointing at why.
                if (ContentManifest.IsFaulted)
                {
                    Logger.LogError(
                        "SULFUR Content Lib faulted while starting; see its own log lines. "
                            + "The staff and scrolls will not be built in this session.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Spell content was not declared; there will be no staff or scrolls: " + ex);
            }

            // UnpatchSelf in OnDestroy uses this same identifier to remove only this plugin's
            // patches.
            harmony = new Harmony("branedor.sulfur.unholy_rites");
            try
            {
                // PatchAll applies the Harmony patch classes declared in this assembly. Only the
                // exception message is logged here, not the stack trace.
                harmony.PatchAll();
            }
            catch (Exception ex)
            {
                Logger.LogError("Some patches did not apply; parts of the mod will not work: " + ex.Message);
            }
            try
            {
                // This patch is applied through its own Apply call in a separate try, so it is
                // still attempted when PatchAll threw.
                Patches.LanguageSourcesLoadedPatch.Apply(harmony);
            }
            catch (Exception ex)
            {
                Logger.LogError("Localization was not hooked; names will stay in English: " + ex.Message);
            }

            try
            {
                // Created after the patches, at the end of the chain. If the constructor throws,
                // Session stays null and Update skips every frame.
                Session = new SpellSession();
            }
            catch (Exception ex)
            {
                Logger.LogError("The spell session could not be created; nothing will cast: " + ex);
            }

            Logger.LogInfo(
                "Unholy Rites loaded. Developer tooling is behind Developer/DeveloperMode in the "
                    + "configuration and a save started with cheats enabled; it says so when it arms.");
        }

        /// <summary>
        /// Maps the operating system language onto the three languages the spell texts support.
        /// ChineseSimplified and plain Chinese map to Chinese, ChineseTraditional maps to
        /// TraditionalChinese, and every other language, Japanese for example, falls back to
        /// English.
        /// </summary>
        private static SpellLanguage SystemLanguageGuess()
        {
            switch (Application.systemLanguage)
            {
                case SystemLanguage.ChineseSimplified:
                case SystemLanguage.Chinese:
                    return SpellLanguage.Chinese;
                case SystemLanguage.ChineseTraditional:
                    return SpellLanguage.TraditionalChinese;
            }
            return SpellLanguage.English;
        }

        private void Update()
        {
            if (Session == null)
            {
                return;
            }
            // Time.time is read once, so Tick and UpdateCast work from the same timestamp within a
            // frame.
            float now = Time.time;
            // The session and the developer tools advance before input is read. The cast decision
            // below therefore sees this frame's state, including whether DevTools has started
            // capturing input.
            Session.Tick(now, Time.deltaTime);
            DevTools.Tick();
            // With a staff equipped, only the staff's trigger counts. Without one, the debug cast
            // key stands in. While DevTools captures input, both are ignored. For example: no
            // staff, debug key held and no capture gives true; a staff equipped but its trigger
            // not held gives false even when the debug key is down.
            bool trigger = !DevTools.CapturingInput
                && (Staves.HeldStaff.Equipped ? Staves.HeldStaff.TriggerHeld : DevTools.DebugCastHeld());
            // Alt has no debug fallback: without an equipped staff it depends only on the staff's
            // AltHeld.
            bool alt = !DevTools.CapturingInput && Staves.HeldStaff.AltHeld;
            Session.UpdateCast(trigger, alt, now);
        }

        private void OnGUI()
        {
            // Unity can call OnGUI several times per frame, once for each GUI event, so Draw may
            // run more than once between two Update calls.
            DevTools.Draw();
        }

        private void OnDestroy()
        {
            // Each registration from Awake is released here: the Sealed handler, the localisation
            // hooks, the HUD, the session, and the render and mesh resources.
            ContentManifest.Sealed -= Content.ContentBootstrap.OnContentSealed;
            Localization.SpellLocalization.Unregister();
            Hud.StaffManaHud.Release();
            Session?.Dispose();
            // Resetting Session to null makes the null check in Update return early again,
            // matching the state where the constructor failed.
            Session = null!;
            VoxelRenderProbe.Dispose();
            VoxelMeshes.Release();
            // The check covers a plugin whose Awake never created the Harmony instance.
            if (harmony != null)
            {
                harmony.UnpatchSelf();
            }
        }
    }
}
