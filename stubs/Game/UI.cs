// Stand-in for the game's UI: alerts and dialogs as records and printed lines, the inventory screen state and the item description's rows.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using I2.Loc;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using TMPro;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.UI
{
    public enum UISounds
    {
        None,
    }

    public class UIManager : StaticInstance<UIManager>
    {
        public InventoryUI InventoryUI { get; set; }

        /// <summary>Alerts shown, oldest first.</summary>
        public List<string> alertsShown = new List<string>();
        /// <summary>Information dialogs shown, by their text.</summary>
        public List<string> dialogsShown = new List<string>();

        public void ShowSmallAlert(string text, float duration, UISounds sound = default)
        {
            alertsShown.Add(text);
            System.Console.Out.WriteLine("Alert: " + text);
        }

        /// <summary>Shows the "TutorialHints/" term of the key and records the key as shown in the save.</summary>
        public void ShowInformationDialog(string key)
        {
            string text = LocalizationManager.GetTermTranslation("TutorialHints/" + key) ?? key;
            dialogsShown.Add(text);
            System.Console.Out.WriteLine("Dialog: " + text);
            SulfurSaveState save = SulfurSaveState.active;
            if (save != null && save.INFORMATION_DIALOGS_SHOWN != null && !save.INFORMATION_DIALOGS_SHOWN.Contains(key))
                save.INFORMATION_DIALOGS_SHOWN.Add(key);
        }
    }

    public class InventoryUI : MonoBehaviour
    {
        public PerfectRandom.Sulfur.Core.UI.ItemDescription.ItemDescription itemDescription;
        public UIState state;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(UIState state)
        {
            this.state = state;
        }
    }
}

namespace PerfectRandom.Sulfur.Core.UI.Inventory
{
    public enum UIState
    {
        Closed,
        Inventory,
    }
}

namespace PerfectRandom.Sulfur.Core.UI.ItemDescription
{
    /// <summary>The item panel: one text row per line, enchantment rows (a free slot's among them) kept apart, stacked top to bottom.</summary>
    public class ItemDescription : MonoBehaviour
    {
        private const float RowHeight = 30f;

        /// <summary>The row labels in the current language.</summary>
        public class LocalizedTexts
        {
            public string Label_Type;
            public string Label_Damage;
            public string Label_MagSize;
            public string Label_Spread;
            public string Label_RPM;
        }

        public static LocalizedTexts localizedTextsCache;

        public bool isPrimary = true;
        public Transform rowsParent;
        public InventoryItem currentItem;
        public List<ItemDescriptionText> textInUse = new List<ItemDescriptionText>();
        public List<ItemDescriptionText> enchantmentInUse = new List<ItemDescriptionText>();

        private static string Term(string term, string english)
        {
            return LocalizationManager.GetTermTranslation(term) ?? english;
        }

        private static LocalizedTexts Texts()
        {
            if (localizedTextsCache == null)
            {
                localizedTextsCache = new LocalizedTexts
                {
                    Label_Type = Term("ItemDescription/Type", "Type"),
                    Label_Damage = Term("ItemDescription/Damage", "Damage"),
                    Label_MagSize = Term("ItemDescription/MagSize", "Magazine"),
                    Label_Spread = Term("ItemDescription/Spread", "Spread"),
                    Label_RPM = Term("ItemDescription/RPM", "RPM"),
                };
            }
            return localizedTextsCache;
        }

        private Transform Parent => rowsParent != null ? rowsParent : transform;

        private ItemDescriptionText NewRow(string text)
        {
            GameObject go = new GameObject("DescriptionRow", typeof(RectTransform));
            go.transform.SetParent(Parent, false);
            ItemDescriptionText row = go.AddComponent<ItemDescriptionText>();
            row.textComp = go.AddComponent<TextMeshProUGUI>();
            row.textComp.text = text;
            ((RectTransform)go.transform).sizeDelta = new Vector2(400f, RowHeight);
            Layout();
            return row;
        }

        /// <summary>The panel's vertical layout: each row one row height below the one before it.</summary>
        private void Layout()
        {
            for (int i = 0; i < Parent.childCount; i++)
                Parent.GetChild(i).localPosition = new Vector3(0f, -i * RowHeight, 0f);
        }

        /// <summary>Fills the panel for an item, over whatever is already there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(InventoryItem inventoryItem)
        {
            currentItem = inventoryItem;
            if (inventoryItem == null || inventoryItem.itemDefinition == null) return;
            ItemDefinition definition = inventoryItem.itemDefinition;
            int index = Parent.childCount;
            AddDescriptionText(definition.LocalizedDisplayName, ref index);

            if (definition is WeaponSO weapon)
            {
                LocalizedTexts texts = Texts();
                AddAttribute(texts.Label_Type, weapon.caliber.ToString());
                AddAttribute(texts.Label_Damage, weapon.overrideDamage.ToString("0.#"));
                AddAttribute(texts.Label_MagSize, weapon.magazineSize.ToString());
                AddAttribute(texts.Label_Spread, weapon.spread.ToString("0.#"));
                if (!weapon.hideRpm) AddAttribute(weapon.roundsPerMinute.ToString("0"), texts.Label_RPM);
                AddAmmoType();
            }
            if (definition.maxDurability > 0f) AddDurability();

            for (int i = 0; i < inventoryItem.enchantments.Count; i++)
            {
                EnchantmentDefinition enchantment = inventoryItem.enchantments[i];
                if (enchantment == null) continue;
                enchantmentInUse.Add(NewRow(enchantment.LocalizedName));
            }
            // A row for each slot still free, after the inscribed ones.
            for (int i = inventoryItem.EmptyEnchantmentSlots(); i > 0; i--)
                enchantmentInUse.Add(NewRow(Term("ItemDescription/EmptySlot", "Empty slot")));

            if (!string.IsNullOrEmpty(definition.LocalizedDescription))
            {
                index = Parent.childCount;
                AddDescriptionText(definition.LocalizedDescription, ref index);
            }
            if (!string.IsNullOrEmpty(definition.LocalizedFlavor))
            {
                index = Parent.childCount;
                AddDescriptionText(definition.LocalizedFlavor, ref index);
            }
        }

        /// <summary>Adds a text row at a sibling index and moves the index past it.</summary>
        public void AddDescriptionText(string text, ref int index)
        {
            ItemDescriptionText row = NewRow(text);
            row.transform.SetSiblingIndex(index);
            Layout();
            index++;
            textInUse.Add(row);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddAttribute(string key, string value)
        {
            textInUse.Add(NewRow(key + ": " + value));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddAmmoType()
        {
            if (currentItem != null && currentItem.itemDefinition is WeaponSO weapon)
                textInUse.Add(NewRow(weapon.caliber.ToString()));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDurability()
        {
            if (currentItem == null || currentItem.itemDefinition == null) return;
            textInUse.Add(NewRow(currentItem.durability.ToString("0") + "/" + currentItem.itemDefinition.maxDurability.ToString("0")));
        }

        /// <summary>Removes every row.</summary>
        public void ClearDescription()
        {
            for (int i = 0; i < textInUse.Count; i++)
                if (textInUse[i] != null) Object.Destroy(textInUse[i].gameObject);
            for (int i = 0; i < enchantmentInUse.Count; i++)
                if (enchantmentInUse[i] != null) Object.Destroy(enchantmentInUse[i].gameObject);
            textInUse.Clear();
            enchantmentInUse.Clear();
        }
    }
}
