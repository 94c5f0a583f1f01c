using System;
using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.ItemDescription;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnholyRites.Combat;
using UnholyRites.Content;
using UnholyRites.Localization;
using UnholyRites.Spells;
using UnholyRites.Staves;
using UnityEngine;

namespace UnholyRites.Patches;

// ------------------------------------------------------------------ the casting

/// <summary>
///     Forwards a weapon's trigger state to the held-staff tracker.
/// </summary>
[HarmonyPatch(typeof(Holdable), nameof(Holdable.SetTrigger))]
internal static class StaffSetTriggerPatch
{
    /// <summary>
    /// The `as` cast hands the tracker null for any holdable that is not a Weapon.
    /// </summary>
    private static void Postfix(Holdable __instance, bool state)
    {
        // Exceptions are logged here so that none escapes into the game's own SetTrigger call.
        try
        {
            HeldStaff.OnTrigger(__instance as Weapon, state);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Staff trigger tracking failed: {ex}");
        }
    }
}

/// <summary>
///     Invalidates the cached staff program whenever an item's enchantments are added, cleared or restored from data.
/// </summary>
[HarmonyPatch]
internal static class StaffProgramInvalidationPatch
{
    /// <summary>
    /// Invalidate takes no item, so the cached program is dropped whenever any item's enchantments
    /// change, staff or not.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.AddEnchantment))]
    private static void AfterAdd() => StaffProgram.Invalidate();

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.ClearAllEnchantments))]
    private static void AfterClear() => StaffProgram.Invalidate();

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.SetupEnchantmentsFromData))]
    private static void AfterLoad() => StaffProgram.Invalidate();
}

/// <summary>
///     Prices a staff as its base price plus 75% of each fitted attachment other than insurance. Ordinary items pass
///     through untouched.
/// </summary>
[HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.PriceBase), MethodType.Getter)]
internal static class StaffPricePatch
{
    private static void Postfix(InventoryItem __instance, ref int __result)
    {
        try
        {
            // Returning here leaves the engine's price in place.
            if (__instance == null || !SpellContent.IsStaff(__instance.itemDefinition))
            {
                return;
            }

            // The engine's computed price is discarded and rebuilt from the definition. For
            // example, base 100 with one attachment priced 40 gives 100 + (int)30.0 = 130. The
            // cast truncates, so a 5 attachment adds 3, and null slots add nothing.
            int price = __instance.itemDefinition.basePrice;
            if (__instance.attachments != null)
            {
                for (int i = 0; i < __instance.attachments.Count; i++)
                {
                    ItemDefinition attachment = __instance.attachments[i];
                    if (attachment != null && attachment.id != ItemIds.Attachment_Insurance)
                    {
                        price += (int)(attachment.basePrice * 0.75f);
                    }
                }
            }

            // __result is written only after the sum completes, so a failure part-way leaves the
            // engine's price.
            __result = price;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Staff price adjustment failed: {ex}");
        }
    }
}

// ------------------------------------------------------------------ the chamber slots

/// <summary>
///     A staff takes no calibre mods.
/// </summary>
[HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.CanRecieveCaliberMod))]
internal static class StaffCaliberModPatch
{
    /// <summary>
    /// Returning false skips the engine's method and uses __result. Returning true, which also
    /// happens after an exception, lets the engine decide.
    /// </summary>
    private static bool Prefix(InventoryItem __instance, ref bool __result)
    {
        try
        {
            if (__instance == null || !SpellContent.IsStaff(__instance.itemDefinition))
            {
                return true;
            }

            __result = false;
            return false;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Staff calibre check failed: {ex}");
            return true;
        }
    }
}

/// <summary>
///     Pins a staff's slot list to chamber parts and insurance, whatever ended up in it.
/// </summary>
[HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.SetCompatibleAttachments))]
internal static class StaffAttachmentPatch
{
    /// <summary>
    /// Reassigning the ref parameter hands the engine's method the new list. Insurance survives
    /// only if the incoming list held it. Every chamber part that resolves is added, whatever came
    /// in.
    /// </summary>
    private static void Prefix(InventoryItem __instance, ref List<ItemDefinition> attachmentsList)
    {
        try
        {
            if (attachmentsList == null || __instance == null || !SpellContent.IsStaff(__instance.itemDefinition))
            {
                return;
            }

            var kept = new List<ItemDefinition>();
            foreach (ItemDefinition attachment in attachmentsList)
            {
                if (attachment != null && attachment.id == ItemIds.Attachment_Insurance)
                {
                    kept.Add(attachment);
                }
            }

            for (int i = 0; i < ManaChambers.Keys.Length; i++)
            {
                if (SpellContent.TryGetItem(ManaChambers.Keys[i], out ItemDefinition item))
                {
                    kept.Add(item);
                }
            }

            // This is assigned last, so a failure part-way leaves the incoming list untouched.
            attachmentsList = kept;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Staff attachment filter failed: {ex}");
        }
    }
}

/// <summary>
///     Narrows the engine's answer for chamber parts on a staff: a chamber fits only while the staff holds none. Every
///     other attachment keeps the engine's answer.
/// </summary>
[HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.IsAttachmentCompatible))]
internal static class StaffOneChamberPatch
{
    /// <summary>
    /// This only ever narrows the answer, so an engine "no" stays no. A staff that already holds a
    /// chamber refuses every chamber part, which means the fitted one must be removed before
    /// another can go on.
    /// </summary>
    private static void Postfix(InventoryItem __instance, ItemDefinition attachmentItem, ref bool __result)
    {
        try
        {
            if (
                !__result
                || __instance == null
                || attachmentItem == null
                || !SpellContent.IsStaff(__instance.itemDefinition)
                || ManaChambers.KindOf(attachmentItem) == ChamberKind.None
            )
            {
                return;
            }

            __result = ManaChambers.Of(__instance) == ChamberKind.None;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Staff chamber check failed: {ex}");
        }
    }
}

// ------------------------------------------------------------------ the panel

/// <summary>
///     Hands the item description to <see cref="StaffPanel" /> once the engine has set it up for an item.
/// </summary>
[HarmonyPatch(typeof(ItemDescription), nameof(ItemDescription.Setup), typeof(InventoryItem))]
internal static class StaffPanelRowsPatch
{
    private static void Postfix(ItemDescription __instance, InventoryItem inventoryItem)
    {
        try
        {
            StaffPanel.AttachTo(__instance, inventoryItem);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Could not prepare the staff panel rows: {ex}");
        }
    }
}

// --------------------------------------------------------- the twin-staff aim button
/// <summary>
///     Routes the aim button into <see cref="HeldStaff.OnAimButton" />. The button does not count while melee is held or
///     while <c>EquipmentManager.shootingPrevented</c> is set. The fields are resolved once; if that or a read fails,
///     twin casting is disabled instead of throwing on every call.
/// </summary>
[HarmonyPatch(typeof(EquipmentManager), nameof(EquipmentManager.HandleAimInput))]
internal static class TwinStaffAimPatch
{
    private static AccessTools.FieldRef<EquipmentManager, UnityEngine.InputSystem.InputAction> _altFire;
    private static AccessTools.FieldRef<EquipmentManager, bool> _prevented;
    private static AccessTools.FieldRef<
        EquipmentManager,
        PerfectRandom.Sulfur.Core.Movement.ExtendedAdvancedWalkerController
    > _controller;
    private static bool _resolved;
    private static bool _failed;

    private static void Postfix(EquipmentManager __instance, bool holdingMeleeAction)
    {
        if (_failed)
        {
            return;
        }

        try
        {
            if (!_resolved)
            {
                // This is set before resolving, so resolution is tried only once. Any exception,
                // while resolving or reading, sets _failed, and every later call returns at once
                // for the rest of the process.
                _resolved = true;
                _altFire = AccessTools.FieldRefAccess<EquipmentManager, UnityEngine.InputSystem.InputAction>(
                    "altFireAction"
                );
                _prevented = AccessTools.FieldRefAccess<EquipmentManager, bool>("shootingPrevented");
                _controller = AccessTools.FieldRefAccess<
                    EquipmentManager,
                    PerfectRandom.Sulfur.Core.Movement.ExtendedAdvancedWalkerController
                >("controller");
            }

            UnityEngine.InputSystem.InputAction alt = _altFire(__instance);
            bool altPressed = alt != null && alt.IsPressed() && !holdingMeleeAction && !_prevented(__instance);
            if (HeldStaff.OnAimButton(altPressed))
            {
                // Casting from the second hand stops sprinting.
                PerfectRandom.Sulfur.Core.Movement.ExtendedAdvancedWalkerController controller = _controller(__instance);
                if (controller != null)
                {
                    controller.ToggleSprint(false);
                }
            }
        }
        catch (Exception ex)
        {
            _failed = true;
            Plugin.Log.LogError(
                "Twin staff aim button could not be read; its second hand will not cast: " + ex.Message
            );
        }
    }
}

// ------------------------------------------------------- raised bodies stay on the ground
/// <summary>
///     A unit carrying <see cref="RaisedBody" />'s mark drops no loot.
/// </summary>
[HarmonyPatch(typeof(PerfectRandom.Sulfur.Core.Units.Unit), nameof(PerfectRandom.Sulfur.Core.Units.Unit.SpawnLoot))]
internal static class UndeadLootPatch
{
    /// <summary>
    /// Returning false skips SpawnLoot for marked units.
    /// </summary>
    private static bool Prefix(PerfectRandom.Sulfur.Core.Units.Unit __instance) =>
        !RaisedBody.Marks(__instance);
}

// ------------------------------------------------------- sealed vials throw as themselves
/// <summary>
///     A held sealed vial is thrown by the spell session instead of the engine. Items that are not sealed vials, and
///     throws the engine is told to ignore, go through unaltered.
/// </summary>
/// <remarks>
///     A vial that is not the currently usable kind is refused with an alert. When the session throws the vial, the item
///     is consumed without the engine's own throw; when it does not, nothing is thrown.
/// </remarks>
[HarmonyPatch(typeof(ThrowableWeapon), nameof(ThrowableWeapon.Throw))]
internal static class VialThrowPatch
{
    private static readonly AccessTools.FieldRef<ThrowableWeapon, bool> IgnoreThrowing =
        AccessTools.FieldRefAccess<ThrowableWeapon, bool>("ignoreThrowing");

    private static bool Prefix(ThrowableWeapon __instance)
    {
        try
        {
            SealedVials.Kind kind =
                __instance != null && __instance.inventoryItem != null
                    ? SealedVials.Find(SpellContent.ItemKeyOf(__instance.inventoryItem.itemDefinition))
                    : null;
            // Non-vials and ignored throws run the engine's Throw unchanged.
            if (kind == null || IgnoreThrowing(__instance))
            {
                return true;
            }

            // This compares identity, so only the exact instance Usable returns counts.
            if (!ReferenceEquals(SealedVials.Usable(), kind))
            {
                UIManager ui = StaticInstance<UIManager>.Instance;
                if (ui != null)
                {
                    // The English text is used when the term has no translation.
                    ui.ShowSmallAlert(
                        I2.Loc.LocalizationManager.GetTermTranslation("UnholyRites/VialRefused")
                            ?? SpellTerms.VialRefused.English,
                        2.5f,
                        default(UISounds)
                    );
                }

                Plugin.Log.LogInfo(
                    $"Sealed vial '{kind.ItemKey}' was not thrown: another kind comes first in the gadget slots."
                );
                return false;
            }

            // From here every path returns false, so the engine never throws a sealed vial itself.
            // The item is consumed only after the session accepts the throw.
            SpellSession session = Plugin.Session;
            if (session == null || !session.ThrowVial(kind))
            {
                return false;
            }

            __instance.ConsumeWithoutThrowing();
            return false;
        }
        catch (Exception ex)
        {
            // An error also returns false, so nothing is thrown or consumed.
            Plugin.Log.LogError($"Sealed vial throw failed: {ex}");
            return false;
        }
    }
}

// ----------------------------------------------------------- Evolution's shared damage
/// <summary>
///     Keeps voodoo damage from being shared again while a share is already being distributed, and never shares damage
///     whose source effect is <see cref="EntityAttributes.Voodoo" /> itself.
/// </summary>
[HarmonyPatch(typeof(AttributeEffect), nameof(AttributeEffect.DistributeVoodooDamage))]
internal static class VoodooSharePatch
{
    /// <summary>
    /// __state is true only when this call raised Indirect, so the finalizer undoes only its own
    /// increment. A distribution started while Indirect is above zero is skipped.
    /// </summary>
    private static bool Prefix(DamageSourceData sourceData, out bool __state)
    {
        __state = false;
        try
        {
            if (SpellDamageScope.Indirect > 0 || sourceData.sourceEffect == EntityAttributes.Voodoo)
            {
                return false;
            }

            SpellDamageScope.Indirect++;
            __state = true;
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Voodoo share check failed: {ex}");
            return true;
        }
    }

    /// <summary>
    /// A finalizer runs even when the original throws, which keeps Indirect balanced. Returning
    /// __exception rethrows it unchanged.
    /// </summary>
    private static Exception Finalizer(Exception __exception, bool __state)
    {
        if (__state)
        {
            SpellDamageScope.Indirect--;
        }

        return __exception;
    }
}
