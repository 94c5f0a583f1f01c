// Stand-in for the game's HUD, ammo counter and oil reroll bench, as plain state.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PerfectRandom.Sulfur.Gameplay
{
    /// <summary>The weapon's round readout.</summary>
    public class AmmoCounter : MonoBehaviour
    {
        public TextMeshProUGUI storageText;
        public Image[] bullets = new Image[0];
        public Image ammoTypeIcon;
    }

    public class PlayerHUD : MonoBehaviour
    {
        public AmmoCounter _lastActiveAmmoCounter;
        public bool crosshairVisible;

        /// <summary>Refreshes the HUD: the crosshair follows the held item's setting.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ManualUpdate()
        {
            GameManager game = StaticInstance<GameManager>.Instance;
            EquipmentManager equipment = game != null ? game.EquipmentManager : null;
            Holdable held = equipment != null ? equipment.CurrentHoldable : null;
            InventoryItem item = held != null ? held.inventoryItem : null;
            ItemDefinition definition = item != null ? item.itemDefinition : null;
            crosshairVisible = definition != null && definition.showCrosshair;
        }

        /// <summary>The game refreshes the HUD once a frame.</summary>
        private void LateUpdate()
        {
            ManualUpdate();
        }
    }

    /// <summary>The bench that rerolls oils: the items in its grids make the combination.</summary>
    public class OilRerollStation : MonoBehaviour
    {
        public List<SingleItemPerSlotGrid> grids = new List<SingleItemPerSlotGrid>();
        public List<InventoryItem> itemsToReroll = new List<InventoryItem>();
        public Button rerollConfirmButton;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCombination()
        {
            itemsToReroll.Clear();
            for (int g = 0; g < grids.Count; g++)
            {
                if (grids[g] == null) continue;
                for (int i = 0; i < grids[g].items.Count; i++)
                {
                    if (grids[g].items[i] != null) itemsToReroll.Add(grids[g].items[i]);
                }
            }
            if (rerollConfirmButton != null) rerollConfirmButton.interactable = itemsToReroll.Count > 0;
        }
    }
}
