using System.Reflection;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Gameplay;
using UnholyRites.Staves;
using UnholyRites.Spells.Casting;
using UnityEngine;
using UnityEngine.UI;

namespace UnholyRites.Hud
{
    /// <summary>
    /// Draws the held staff's mana in the ammo counter the HUD shows for it.
    ///
    /// A staff carries no ammo, so while it is held the counter's rounds are hidden and a
    /// vessel of liquid is drawn over the space they took. The vessel is rebuilt only when
    /// the counter, the drain order or the staff changes, and repainted only when the
    /// picture would visibly change.
    /// </summary>
    internal static class StaffManaHud
    {
        private static FieldInfo _activeCounterField;
        /// <summary>
        /// The field is looked up once. If it is not found, the gauge stays hidden for the rest of
        /// the session.
        /// </summary>
        private static bool _resolved;
        private static bool _loggedMissing;
        private static PlayerHUD _hud;
        /// <summary>
        /// 0 means the counter is not currently missing, which is why finding one resets it.
        /// </summary>
        private static float _missingSince;
        private static bool _loggedPlacement;

        /// <summary>
        /// The counter the staff is borrowing space from, with its own rounds hidden.
        /// </summary>
        private static AmmoCounter _claimed;
        private static Image _image;
        private static ManaVessel _vessel;
        private static DrainOrder _builtWith;
        /// <summary>
        /// The order and item the current vessel was built for. A change in either forces a
        /// rebuild.
        /// </summary>
        private static string _builtFor;

        /// <summary>
        /// Puts this frame's mana into the staff's counter. Letting go of the staff hands
        /// the counter back with its rounds, icon and label shown again.
        /// </summary>
        /// <param name="now">Seconds, used for the moving surface.</param>
        /// <param name="segment">What the storage label reads, or null to hide the label.</param>
        internal static void Tick(ManaPool mana, float now, string segment = null)
        {
            try
            {
                if (!HeldStaff.Equipped || mana == null)
                {
                    // The counter the staff borrowed belongs to whichever weapon was last
                    // equipped, which is not always the one in the hand any more.
                    Release();
                    return;
                }

                var counter = ActiveCounter();
                if (counter == null)
                {
                    // Only reported once the counter has been missing for a while.
                    ReportMissingOnce(now);
                    Release();
                    return;
                }
                // A later gap waits the full 2 s again. The report itself still happens only once,
                // because _loggedMissing stays set.
                _missingSince = 0f;

                // Claim hides the storage label, so the label must be set after it and not before.
                Claim(counter);

                // The storage label shows the segment when there is one and is hidden
                // otherwise.
                if (counter.storageText != null)
                {
                    counter.storageText.enabled = segment != null;
                    if (segment != null)
                    {
                        counter.storageText.text = segment;
                    }
                }

                if (_vessel == null)
                {
                    // The counter had no RectTransform to hold the vessel.
                    return;
                }

                // Redraw skips the repaint itself when the change would not show.
                _vessel.Redraw(mana.Normalized, now);
            }
            catch (System.Exception exception)
            {
                // Releasing on any failure hands the counter back with its rounds shown instead of
                // leaving them hidden.
                Plugin.Log.LogError($"Mana display failed, hiding it: {exception}");
                Release();
            }
        }

        private static void ReportMissingOnce(float now)
        {
            if (_missingSince <= 0f)
            {
                _missingSince = now;
            }
            // Waits 2 seconds after the counter first went missing, so brief gaps are not logged.
            if (_loggedMissing || now - _missingSince < 2f)
            {
                return;
            }
            _loggedMissing = true;

            var equipment = StaticInstance<GameManager>.Instance?.EquipmentManager;
            var held = HeldStaff.Weapon;
            var last = equipment?.lastEquippedWeapon;
            var def = held != null ? held.weaponDefinition : null;
            Plugin.Log.LogInfo($"No counter to draw mana in. held='{(held != null ? held.name : "null")}', lastEquipped='{(last != null ? last.name : "null")}', "
                             + $"sameObject={ReferenceEquals(held, last)}, "
                               + $"currentSlot={(equipment != null ? equipment.weaponCurrentSlot.ToString() : "n/a")}, "
                               + $"counterPrefab={(def != null && def.ammoCounterPrefab != null ? def.ammoCounterPrefab.name : "none")}, "
                               + $"hud={(Hud() != null ? "found" : "missing")}");
        }

        /// <summary>
        /// Takes the counter over, rebuilding the vessel when the counter, the drain order
        /// or the staff has changed, and keeps it otherwise.
        /// </summary>
        private static void Claim(AmmoCounter counter)
        {
            var order = Order();
            var item = StaffDefinitions.Of(HeldStaff.Item)?.ItemKey;
            // Item keys are compared by value. Two null keys count as the same staff.
            if (ReferenceEquals(_claimed, counter) && _vessel != null && _builtWith == order && _builtFor == item)
            {
                return;
            }

            // The previous counter gets its rounds back before this one has its rounds hidden.
            Release();
            _claimed = counter;
            _builtWith = order;
            _builtFor = item;
            HideRounds(counter);

            var host = counter.transform as RectTransform;
            if (host == null)
            {
                return;
            }

            // The glass is the footprint of the shells themselves, not the counter's whole
            // box: the box differs from weapon to weapon, so measuring the shells is what
            // keeps the gauge in the same place for all of them.
            if (!RoundsFootprint(counter, host, out Rect footprint))
            {
                footprint = host.rect;
            }

            // Clamped to 24..160 by 24..256 pixels. The Image still stretches the sprite to the
            // full footprint, so a 300x40 footprint gets a 160x40 texture drawn at 300x40.
            var width = Mathf.Clamp(Mathf.RoundToInt(footprint.width), 24, 160);
            var height = Mathf.Clamp(Mathf.RoundToInt(footprint.height), 24, 256);

            _vessel = new ManaVessel(width, height, order, VesselMask.For(item));

            var go = new GameObject("UnholyRites_ManaVessel", typeof(RectTransform));
            var mine = (RectTransform)go.transform;
            mine.SetParent(host, false);
            mine.anchorMin = new Vector2(0.5f, 0.5f);
            mine.anchorMax = new Vector2(0.5f, 0.5f);
            mine.pivot = new Vector2(0.5f, 0.5f);
            mine.sizeDelta = new Vector2(footprint.width, footprint.height);
            // The anchor is the host's centre, so the offset is the footprint centre minus the
            // host rect centre, both in host space.
            mine.anchoredPosition = footprint.center - host.rect.center;

            _image = go.AddComponent<Image>();
            _image.sprite = _vessel.Sprite;
            // The gauge does not block UI clicks on whatever lies under it.
            _image.raycastTarget = false;
            // Paints the empty glass at once, so the new sprite never shows an unpainted texture.
            _vessel.Redraw(0f, 0f, force: true);

            if (!_loggedPlacement)
            {
                _loggedPlacement = true;
                Plugin.Log.LogInfo($"Mana vessel placed on '{counter.name}': "
                                 + $"{footprint.width:0}x{footprint.height:0} "
                                 + $"at {footprint.center}, counter rect {host.rect.width:0}x{host.rect.height:0}.");
            }
        }

        /// <summary>
        /// The box the weapon's shells actually occupy, in the counter's own space, or
        /// false when there are no shells to measure.
        /// </summary>
        private static bool RoundsFootprint(AmmoCounter counter, RectTransform host, out Rect footprint)
        {
            footprint = default;
            // With no shells, the caller falls back to the counter's whole rect.
            if (counter.bullets == null || counter.bullets.Length == 0)
            {
                return false;
            }

            // Starts inverted, so the first corner sets both bounds.
            var low = new Vector2(float.MaxValue, float.MaxValue);
            var high = new Vector2(float.MinValue, float.MinValue);
            var corners = new Vector3[4];
            var any = false;

            for (var i = 0; i < counter.bullets.Length; i++)
            {
                var bullet = counter.bullets[i];
                if (bullet == null)
                {
                    continue;
                }
                var rect = bullet.transform as RectTransform;
                if (rect == null)
                {
                    continue;
                }

                rect.GetWorldCorners(corners);
                for (var c = 0; c < 4; c++)
                {
                    // World corners are brought into host space, so the footprint and host.rect
                    // share one frame.
                    var local = host.InverseTransformPoint(corners[c]);
                    low.x = Mathf.Min(low.x, local.x);
                    low.y = Mathf.Min(low.y, local.y);
                    high.x = Mathf.Max(high.x, local.x);
                    high.y = Mathf.Max(high.y, local.y);
                }
                any = true;
            }

            // A box with no width or height is rejected, as if there were no shells.
            if (!any || high.x <= low.x || high.y <= low.y)
            {
                return false;
            }

            footprint = Rect.MinMaxRect(low.x, low.y, high.x, high.y);
            return true;
        }

        private static void HideRounds(AmmoCounter counter)
        {
            if (counter.bullets != null)
            {
                for (var i = 0; i < counter.bullets.Length; i++)
                {
                    if (counter.bullets[i] != null)
                    {
                        counter.bullets[i].enabled = false;
                    }
                }
            }

            if (counter.ammoTypeIcon != null)
            {
                counter.ammoTypeIcon.enabled = false;
            }
            if (counter.storageText != null)
            {
                counter.storageText.enabled = false;
            }
        }

        internal static void Release()
        {
            // With nothing claimed, only the fields are cleared, so calling this every frame
            // without a staff is harmless.
            if (_claimed != null)
            {
                if (_claimed.bullets != null)
                {
                    for (var i = 0; i < _claimed.bullets.Length; i++)
                    {
                        if (_claimed.bullets[i] != null)
                        {
                            _claimed.bullets[i].enabled = true;
                        }
                    }
                }
                if (_claimed.ammoTypeIcon != null)
                {
                    _claimed.ammoTypeIcon.enabled = true;
                }
                if (_claimed.storageText != null)
                {
                    _claimed.storageText.enabled = true;
                }
            }

            if (_image != null)
            {
                Object.Destroy(_image.gameObject);
            }
            _image = null;
            _vessel = null;
            _claimed = null;
        }

        private static PlayerHUD Hud()
        {
            if (_hud != null)
            {
                return _hud;
            }
            // The result is cached. Unity's null check treats a destroyed HUD as null, so the HUD
            // is searched for again after it is destroyed.
            _hud = Object.FindAnyObjectByType<PlayerHUD>();
            return _hud;
        }

        private static DrainOrder Order()
        {
            // Trimmed and case-insensitive. Anything but "spiral", including a missing setting,
            // gives Level.
            var value = (Plugin.ManaDrainOrder?.Value ?? "level").Trim().ToLowerInvariant();
            return value == "spiral" ? DrainOrder.Spiral : DrainOrder.Level;
        }

        private static AmmoCounter ActiveCounter()
        {
            var hud = Hud();
            if (hud == null)
            {
                return null;
            }

            if (!_resolved)
            {
                _resolved = true;
                // A private field of the HUD, read by reflection.
                _activeCounterField = AccessTools.Field(typeof(PlayerHUD), "_lastActiveAmmoCounter");
                if (_activeCounterField == null)
                {
                    Plugin.Log.LogWarning("The HUD's active ammo counter is not where it was; mana will not be shown.");
                }
            }

            var equipment = StaticInstance<GameManager>.Instance?.EquipmentManager;
            // The HUD's last active counter belongs to the last equipped weapon, so it is used
            // only when that weapon is the held staff.
            if (equipment == null || !ReferenceEquals(HeldStaff.Weapon, equipment.lastEquippedWeapon))
            {
                return null;
            }

            var counter = _activeCounterField?.GetValue(hud) as AmmoCounter;
            // A counter that is inactive in the hierarchy counts as missing.
            return counter != null && counter.gameObject.activeInHierarchy ? counter : null;
        }
    }
}
