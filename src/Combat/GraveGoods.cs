using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using UnholyRites.Spells.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace UnholyRites.Combat
{
    /// <summary>
    /// The kit lying in a tier-two sphere when it comes due.
    ///
    /// Claiming into an object the game has already destroyed threw a null reference, which is why
    /// <see cref="Claim"/> must survive a run of refusals inside one frame.
    ///
    /// Removal goes through the game's own pickup manager and raises nothing for the character.
    /// </summary>
    internal static class GraveGoods
    {
        /// <summary>
        /// Footprint is width only. The height is the same six metres at every scale, which reaches
        /// pickups lying on the floor.
        /// </summary>
        const float VerticalReach = 3f;

        /// <summary>
        /// Three quarters of the base price: what a fitted attachment or enchantment is worth in here.
        /// </summary>
        const float FittedFraction = 0.75f;

        /// <summary>
        /// How fast in toward a figure, metres per second — the speed the game gives a throw.
        ///
        /// Only the horizontal velocity is set, and only when it is off by more than the deadband, so a
        /// pickup close to the figure is left to settle.
        /// </summary>
        const float DrawSpeed = 3.5f;
        /// <summary>
        /// Within 0.2 m horizontally, a pickup is not pulled at all.
        /// </summary>
        const float DrawSettled = 0.2f;
        const float DrawDeadband = 0.35f;

        /// <summary>
        /// How often the scene is searched. A search this large is measured in milliseconds and runs on
        /// the main thread; it must not run once per figure or once per command.
        /// </summary>
        const float SweepInterval = 0.25f;

        /// <summary>
        /// A reused buffer filled by Collect and emptied in Claim's finally.
        /// </summary>
        static readonly List<Pickup> Found = new List<Pickup>(32);
        static Pickup[] _sweep = Array.Empty<Pickup>();
        /// <summary>
        /// Negative infinity makes the first Sweep always search.
        /// </summary>
        static float _sweptAt = float.NegativeInfinity;

        /// <summary>
        /// Draw what is lying near an active figure's foot in, toward it a little at a time.
        /// </summary>
        internal static void Draw(in ActiveEmission e, float now)
        {
            try
            {
                float reach = Reach(in e);
                if (reach <= 0f) return;

                // The array may be up to 0.25 s old. Entries destroyed since then fail Eligible's
                // null check.
                Pickup[] all = Sweep(now);
                Vector3 centre = e.Origin;

                for (int i = 0; i < all.Length; i++)
                {
                    Pickup pickup = all[i];

                    if (!Eligible(pickup, centre, reach)) continue;

                    Rigidbody body = pickup.body;
                    // Kinematic bodies are skipped, since their velocity does not move them.
                    if (body == null || body.isKinematic) continue;

                    Vector3 offset = centre - pickup.transform.position;
                    offset.y = 0f;
                    float distance = offset.magnitude;
                    if (distance <= DrawSettled) continue;

                    // Speed is min(3.5, 2.5 × distance): 2.5 m/s at 1 m, the full 3.5 m/s from 1.4
                    // m out. The pull eases off as the pickup arrives.
                    Vector3 want = offset / distance * Mathf.Min(DrawSpeed, distance * 2.5f);
                    Vector3 have = body.linearVelocity;

                    /// <summary>
                    /// In the figure's own direction and no other; the vertical velocity is kept.
                    /// </summary>
                    Vector3 diff = new Vector3(want.x - have.x, 0f, want.z - have.z);
                    // Written only when the horizontal difference is 0.35 m/s or more, so other
                    // forces are not overwritten every frame.
                    if (diff.sqrMagnitude < DrawDeadband * DrawDeadband) continue;

                    body.linearVelocity = new Vector3(want.x, have.y, want.z);
                }
            }
            catch (Exception ex) { Report(ex); }
        }

        /// <summary>
        /// Pull anything lying in reach into the hands of whoever raised the figure.
        /// </summary>
        /// <returns>What it was worth, for the figure's report; zero when nothing was lying there.</returns>
        internal static float Claim(in ActiveEmission e, bool local, bool shared)
        {
            // A claim that may take neither shared nor local pickups does nothing.
            if (!local && !shared) return 0f;

            try
            {
                float reach = Reach(in e);
                if (reach <= 0f) return 0f;

                // A fresh search rather than the cached sweep, so a pickup taken since the last
                // sweep is not claimed again.
                Collect(e.Origin, reach);

                float worth = 0f;
                int taken = 0;
                int left = 0;

                for (int i = 0; i < Found.Count; i++)
                {
                    Pickup pickup = Found[i];
                    // Entries destroyed after the search compare equal to null and are skipped.
                    if (pickup == null) continue;

                    // Valued before it is consumed or removed, while its data is still readable.
                    float value = Appraise(pickup);
                    // Shared pickups are taken only through the session, and only when shared.
                    // Others are taken only when local.
                    if (Session.Current.IsShared(pickup))
                    {
                        if (shared && Session.Current.Consume(pickup)) taken++;
                        else left++;
                    }
                    else if (local)
                    {
                        Remove(pickup);
                        taken++;
                    }
                    else left++;

                    worth += value;
                }

                Plugin.Log.LogInfo(
                    $"Grave goods: {Found.Count} in reach, {taken} taken, {left} left to another " +
                    $"machine, worth {worth:0} (local={local} shared={shared}).");
                return worth;
            }
            catch (Exception ex)
            {
                Report(ex);
                return 0f;
            }
            finally { Found.Clear(); }
        }

        static float Appraise(Pickup pickup)
        {
            ItemDefinition definition = pickup.ItemSO;
            if (definition == null) return 0f;

            InventoryData data = pickup.inventoryData;
            // A missing quantity, or one of 1 or less, counts as a single item.
            int quantity = data != null && data.quantity > 1 ? data.quantity : 1;

            // Three items at a base price of 100 are worth 300. Each fitted part adds 0.75 of its
            // own base price, so a part priced 200 adds 150.
            float worth = (float)definition.basePrice * quantity;
            if (data == null) return worth;

            worth += Fitted(data.attachmentIds);
            worth += Fitted(data.enchantmentIds);
            return worth;
        }

        static float Fitted(ItemId[] ids)
        {
            if (ids == null || ids.Length == 0) return 0f;

            // Without the asset loader or its item database, fitted parts add nothing.
            var db = StaticInstance<AsyncAssetLoading>.Instance != null
                ? StaticInstance<AsyncAssetLoading>.Instance.itemDatabase
                : null;
            if (db == null) return 0f;

            float worth = 0f;
            for (int i = 0; i < ids.Length; i++)
            {
                // Invalid ids are skipped and add nothing.
                if (!ids[i].IsValid) continue;
                ItemDefinition def = db[ids[i]];
                if (def != null) worth += def.basePrice * FittedFraction;
            }
            return worth;
        }

        /// <summary>
        /// The radius the sphere is drawn at: the larger of the figure's scale and its hit radius.
        /// </summary>
        static float Reach(in ActiveEmission e) => math.max(e.Scale, e.HitRadius);

        /// <summary>
        /// Gathers the candidates once, where they are found.
        /// </summary>
        static void Collect(float3 centre, float radius)
        {
            Found.Clear();

            Pickup[] all = FindAll();
            Vector3 position = centre;

            for (int i = 0; i < all.Length; i++)
                if (Eligible(all[i], position, radius)) Found.Add(all[i]);
        }

        static bool Eligible(Pickup p, Vector3 centre, float radius)
        {
            // Null, no definition, or an inactive object is never eligible.
            if (p == null || p.ItemSO == null || !p.gameObject.activeInHierarchy) return false;

            /// <summary>
            /// Pickups that were spawned into something are left alone.
            /// </summary>
            if (p.spawnedIn != null) return false;

            if (Insured(p.inventoryData)) return false;
            if (Protected(p.ItemSO)) return false;

            Vector3 offset = p.transform.position - centre;
            // A band 3 m above and 3 m below the centre, so the vertical test does not grow with
            // the figure's scale.
            if (offset.y > VerticalReach || offset.y < -VerticalReach) return false;

            offset.y = 0f;
            // Horizontal distance only, compared squared.
            return offset.sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// What is never lifted off the ground, because taking it is worse than walking away from it.
        /// </summary>
        static bool Protected(ItemDefinition definition)
        {
            // Staffs, and items whose key is one of the oath keys, are never taken.
            if (Content.SpellContent.IsStaff(definition)) return true;
            if (Array.IndexOf(Staves.Oaths.Keys, Content.SpellContent.ItemKeyOf(definition)) >= 0) return true;

            return definition.ItemType == ItemType.Spell
                || definition.purgeQuestsWithThisItem
                || definition.useType == UseType.Unlocks
                || definition.unlocksCheckpointWhenBroughtToChurch;
        }

        /// <summary>
        /// An insurance attachment on an item keeps it where it lies.
        /// </summary>
        static bool Insured(InventoryData data)
        {
            ItemId[] attachments = data != null ? data.attachmentIds : null;
            if (attachments == null) return false;
            for (int i = 0; i < attachments.Length; i++)
                if (attachments[i] == ItemIds.Attachment_Insurance) return true;
            return false;
        }

        static void Remove(Pickup pickup)
        {
            InteractionManager im = StaticInstance<InteractionManager>.Instance;
            // With no interaction manager nothing is removed, and the pickup stays on the ground.
            if (im == null) return;

            /// <summary>
            /// A failure here is reported and leaves the object on the ground.
            /// </summary>
            try
            {
                im.RemovePickup(pickup);
            }
            catch (Exception ex)
            {
                Report(ex);
            }
        }

        static Pickup[] Sweep(float now)
        {
            // Calls within 0.25 s of the last search get the cached array back.
            if (now - _sweptAt < SweepInterval) return _sweep;
            _sweptAt = now;
            _sweep = FindAll();
            return _sweep;
        }

        /// <summary>
        /// Inactive objects are excluded and the results are unsorted.
        /// </summary>
        static Pickup[] FindAll() =>
            UnityEngine.Object.FindObjectsByType<Pickup>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            ?? Array.Empty<Pickup>();

        static bool _reportedFailure;

        static void Report(Exception ex)
        {
            // Only the first failure is logged.
            if (_reportedFailure) return;
            _reportedFailure = true;
            Plugin.Log.LogWarning($"The grave goods could not be gathered: {ex}");
        }
    }
}
