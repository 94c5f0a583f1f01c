using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Branedor.Sulfur.ContentLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Audio;
using PerfectRandom.Sulfur.Core.DevTools;
using PerfectRandom.Sulfur.Core.DataStorage;
using PerfectRandom.Sulfur.Core.Effects;
using PerfectRandom.Sulfur.Core.World;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.UI.ItemDescription;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay;
using PerfectRandom.Sulfur.Core.Movement;
using I2.Loc;
using SULFURTogether;
using SULFURTogether.Api;
using UnholyRites.Spells.Casting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace UnholyRites.Example
{
    /// <summary>
    /// Plays the host's part: the mod loader loads the content library and the plug-in (after the
    /// multiplayer mod, in a session), the game
    /// loads its language, makes a level with the player and loads a save, then events run one per line:
    /// <list type="bullet">
    /// <item><c>frames N</c> — N frames of 1/60 s: Update, LateUpdate (the HUD's refresh among them), OnGUI, then the render pass.</item>
    /// <item><c>hold KEY N</c> — a keyboard key (a letter, F1..F12) held for N frames.</item>
    /// <item><c>fire N</c> / <c>aim N</c> — the attack / aim button held for N frames.</item>
    /// <item><c>give ITEM [SLOT]</c> — an item (content key, its name after "unholy_rites:", or a game item)
    /// into an equipment slot (default UNDEFINED1).</item>
    /// <item><c>draw SLOT</c> / <c>holster</c> — takes the slot's weapon in hand / puts it away.</item>
    /// <item><c>inscribe SLOT SPELL</c> — uses the spell's scroll on the item in the slot.</item>
    /// <item><c>fit SLOT ITEM</c> — fits an attachment or a calibre mod to the item in the slot. <c>throw SLOT</c> — the throw key on the slot's throwable.</item>
    /// <item><c>reload</c> — the reload key. <c>ammo N</c> — the player carries N rounds.</item>
    /// <item><c>spawn UNIT X Y Z</c> — a unit (grunt, or a named game unit) at a point; the player stands at 0 0 0 looking along +Z.</item>
    /// <item><c>wall X Y Z</c> — a wall of the level standing on a point: 4 m wide (X), 3 m high, 0.2 m thick (Z).</item>
    /// <item><c>look X Y Z</c> — the player turns to look at a point.</item>
    /// <item><c>walk X Z</c> — the movement stick held that way (X right, Z ahead) through the frames that follow,
    /// until <c>walk 0 0</c>; the player walks at the speed the game's walker controller gives.</item>
    /// <item><c>drop ITEM X Y Z</c> — an item lying on the floor.</item>
    /// <item><c>hurt N [UNIT]</c> — the player takes N damage through the game's damage path: a sword's blow, or a blow from
    /// that unit (numbered as <c>status</c> lists them).</item>
    /// <item><c>inventory open</c> / <c>inventory close</c> — the inventory screen is shown / hidden.</item>
    /// <item><c>describe SLOT</c> — the inventory's item description for the slot's item, printed row by row.
    /// <c>hover ITEM</c> — the description of a carried item, such as a scroll, printed the same way.</item>
    /// <item><c>drag SLOT FROM TO</c> — the mouse drags the described staff's inscribed row FROM onto enchantment row TO (counted
    /// from 1; the free slots' rows follow the inscribed ones), then the redrawn description is printed.</item>
    /// <item><c>price SLOT</c> — the slot's item's price as a shop shows it.</item>
    /// <item><c>bench SLOT ITEM</c> — the slot's item and a carried item are put on the oil reroll bench, each in the first free
    /// slot that takes it; what the bench took and would reroll is printed.</item>
    /// <item><c>loot TABLE [N]</c> / <c>restock VENDOR [N]</c> — N draws from a loot table, the pickups falling ahead of the
    /// player / N restocks of a vendor; what came out is printed with its count.</item>
    /// <item><c>mouse DX DY</c> — the mouse turns the view through the camera controller.</item>
    /// <item><c>menu</c> — the developer spawn menu is filled; its categories are printed with their item counts.</item>
    /// <item><c>stat UNIT ATTRIBUTE VALUE</c> — sets one of the game's numbers on a unit (0 is the player, then as <c>status</c>
    /// counts them) as the game's own effects do: a status such as StatusIsBurning or Wet, or an attribute that gear
    /// gives, such as CrusaderDamage.</item>
    /// <item><c>set SECTION/KEY VALUE</c> — edits the configuration file, which the plug-in reloads.</item>
    /// <item><c>language NAME</c> — the game loads a language (its name, which may hold spaces, or its code) as its options menu does.</item>
    /// <item><c>click TEXT</c> — the mouse clicks the on-screen button showing TEXT; <c>type TEXT</c> — clicks into the
    /// next text field drawn and types TEXT over what it holds; <c>slide TEXT VALUE</c> — drags the slider beside the label
    /// TEXT to VALUE; <c>toggle TEXT</c> — clicks the toggle showing TEXT, or the one beside the label TEXT. Each takes one frame.</item>
    /// <item><c>load [cheats]</c> — loads another save, with cheats on or off.</item>
    /// <item><c>wait N</c> — in a session: waits until N more spell messages have arrived (ten seconds at most; a time-out is
    /// reported), then runs a frame, which hands them to the plug-in. <c>send HEX</c> — sends those raw bytes on the spell
    /// channel: to the host from a client, to every other player from the host.</item>
    /// <item><c>status</c> — the player's health and rounds, the view and crosshair, the mana gauge's text, the drawn staff's
    /// mana, what lies on the floor, the pools and fires, each unit's health, statuses and knockback.</item>
    /// </list>
    /// The game's alerts and dialogs print a line when they are shown.
    /// Blank lines and lines starting with '#' are skipped; an unknown or malformed line is reported.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string PluginGuid = "branedor.sulfur.unholy_rites";
        public const string SpellChannel = "branedor.sulfur.unholy_rites.cast";
        public const float FrameTime = 1f / 60f;

        private const int EntitiesLayer = 8;
        private const int PlayerLayer = 9;
        private const int GeometryLayer = 10;
        private const int DecalLayer = 11;

        // The game's assets and the content library last for the process, as in the game.
        private static GameObject s_Assets;
        private static GameObject s_Prefabs;
        private static BloodEffectData[] s_Liquids;
        private static int s_Runs;
        private static readonly Dictionary<string, UnitSO> s_UnitKinds = new Dictionary<string, UnitSO>(StringComparer.OrdinalIgnoreCase);

        private readonly TextWriter _out;
        private readonly TextWriter _oldOut;
        private readonly TextWriter _oldError;
        private readonly string _tempRoot;
        private readonly InputAction _fire = new InputAction("Fire");
        private readonly InputAction _aim = new InputAction("AltFire");
        private InventoryUI _inventory;
        private OilRerollStation _bench;
        private DevToolsManager _devTools;
        private ExtendedCameraController _view;
        private int _awaited;

        public Host(TextWriter output, string root = null, bool cheats = false, bool together = false)
        {
            _out = output;
            _oldOut = Console.Out;
            _oldError = Console.Error;
            Console.SetOut(output);
            Console.SetError(output);
            if (root == null)
            {
                root = _tempRoot = Path.Combine(Path.GetTempPath(), "unholy-rites-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(root);
            }
            Root = root;
            Keyboard.current = new Keyboard();

            MakeAssets();
            Type[] plugins = (together ? new[] { typeof(TogetherPlugin) } : Type.EmptyTypes)
                .Concat(new[] { typeof(ContentLibPlugin), typeof(global::UnholyRites.Plugin) })
                .Where(t => !Chainloader.PluginInfos.ContainsKey(t.GetCustomAttribute<BepInPlugin>().GUID)).ToArray();
            Chainloader.Load(root, plugins);
            // At boot the game loads its language: on a first start, the device's.
            Language(LocalizationManager.GetCurrentDeviceLanguage());
            MakeLevel();
            LoadSave(cheats);
        }

        public string Root { get; }
        public string ConfigPath => Path.Combine(Root, "BepInEx", "config", PluginGuid + ".cfg");
        public BaseUnityPlugin PluginBehaviour => Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo info) ? info.Instance : null;
        public Unit PlayerUnit { get; private set; }
        public EquipmentManager Equipment { get; private set; }
        public List<Npc> Units => UnitManager.Instance.units;
        public List<string> Alerts => UIManager.Instance.alertsShown;

        /// <summary>Runs every event line of the reader.</summary>
        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                Apply(line);
            }
        }

        /// <summary>Runs one event line; false when it was unknown or malformed.</summary>
        public bool Apply(string line)
        {
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#", StringComparison.Ordinal))
            {
                return true;
            }
            try
            {
                if (Do(a))
                {
                    return true;
                }
                _out.WriteLine("? " + line.Trim() + ": unknown or malformed event");
            }
            catch (Exception ex)
            {
                _out.WriteLine("? " + line.Trim() + ": " + ex.Message);
            }
            return false;
        }

        private bool Do(string[] a)
        {
            if (a[0] == "set" && a.Length > 3)
            {
                // A value may hold spaces: it is the rest of the line.
                a = new[] { a[0], a[1], string.Join(" ", a, 2, a.Length - 2) };
            }
            else if ((a[0] == "click" || a[0] == "type" || a[0] == "toggle" || a[0] == "language") && a.Length > 2)
            {
                a = new[] { a[0], string.Join(" ", a, 1, a.Length - 1) };
            }
            else if (a[0] == "slide" && a.Length > 3)
            {
                a = new[] { a[0], string.Join(" ", a, 1, a.Length - 2), a[a.Length - 1] };
            }
            switch (a[0] + "/" + a.Length)
            {
                case "frames/2": Frames(Int(a[1])); return true;
                case "hold/3": Hold(a[1], Int(a[2])); return true;
                case "fire/2": Press(_fire, Int(a[1])); return true;
                case "aim/2": Press(_aim, Int(a[1])); return true;
                case "give/2": case "give/3": return Give(a[1], a.Length > 2 ? a[2] : "UNDEFINED1");
                case "draw/2": return Draw(Slot(a[1]));
                case "holster/1": Holster(); return true;
                case "inscribe/3": return Inscribe(Slot(a[1]), a[2]);
                case "fit/3": return Fit(Slot(a[1]), a[2]);
                case "throw/2": return Throw(Slot(a[1]));
                case "drop/5": return Drop(a[1], new Vector3(Float(a[2]), Float(a[3]), Float(a[4])));
                case "look/4": Look(new Vector3(Float(a[1]), Float(a[2]), Float(a[3]))); return true;
                case "walk/3": GameManager.Instance.InputActions.OnFoot.Movement.SetValue(new Vector2(Float(a[1]), Float(a[2]))); return true;
                case "reload/1": Equipment.Reload(); return true;
                case "ammo/2": PlayerUnit.Stats.worldResources[WorldResources.Ammunition] = Int(a[1]); return true;
                case "spawn/5": return Spawn(a[1], new Vector3(Float(a[2]), Float(a[3]), Float(a[4])));
                case "wall/4": Wall(new Vector3(Float(a[1]), Float(a[2]), Float(a[3]))); return true;
                case "hurt/2": case "hurt/3": return Hurt(Float(a[1]), a.Length > 2 ? Int(a[2]) : 0);
                case "stat/4": return Stat(Int(a[1]), a[2], Float(a[3]));
                case "set/3": return Set(a[1], a[2]);
                case "language/2": Language(a[1]); return true;
                case "click/2": GUI.Click(a[1]); Frames(1); return true;
                case "type/2": GUI.Type(a[1]); Frames(1); return true;
                case "slide/3": GUI.Slide(a[1], Float(a[2])); Frames(1); return true;
                case "toggle/2": GUI.Toggle(a[1]); Frames(1); return true;
                case "inventory/2":
                    if (a[1] != "open" && a[1] != "close") return false;
                    _inventory.SetState(a[1] == "open" ? UIState.Inventory : UIState.Closed);
                    return true;
                case "describe/2": return Describe(Slot(a[1]));
                case "hover/2": return Hover(a[1]);
                case "drag/4": return Drag(Slot(a[1]), Int(a[2]), Int(a[3]));
                case "price/2": return Price(Slot(a[1]));
                case "bench/3": return Bench(Slot(a[1]), a[2]);
                case "loot/2": case "loot/3": return Loot(a[1], a.Length > 2 ? Int(a[2]) : 1);
                case "restock/2": case "restock/3": return Restock(a[1], a.Length > 2 ? Int(a[2]) : 1);
                case "mouse/3": _view.RotateCamera(Float(a[1]), Float(a[2])); return true;
                case "menu/1": Menu(); return true;
                case "wait/2": Wait(Int(a[1])); return true;
                case "send/2":
                    if (!NetExternalChannel.Send(SpellChannel, Convert.FromHexString(a[1]), ExternalDelivery.ReliableOrdered,
                        NetSessionInfo.Role == SessionRole.Host ? ExternalTarget.BroadcastToAll : ExternalTarget.ServerOnly))
                        _out.WriteLine("send: nothing could carry it");
                    return true;
                case "load/1": case "load/2": LoadSave(a.Length > 1 && a[1] == "cheats"); return true;
                case "status/1": Status(); return true;
            }
            return false;
        }

        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        private static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static InventorySlot Slot(string s) => (InventorySlot)Enum.Parse(typeof(InventorySlot), s, true);

        // ------------------------------------------------------------ frames and input

        /// <summary>N engine frames, each with its render pass.</summary>
        public void Frames(int count)
        {
            var pass = new InstancingPass();
            for (int i = 0; i < count; i++)
            {
                PlayerLoop.Frame(FrameTime);
                Camera camera = Camera.main;
                if (camera != null)
                {
                    var data = new RenderingData { cameraData = new CameraData { camera = camera } };
                    RenderPipelineManager.RenderCamera(camera);
                    pass.Execute(default, ref data);
                }
            }
        }

        /// <summary>Waits for N more spell messages than the last wait did, then runs the frame that hands them on.</summary>
        private void Wait(int count)
        {
            _awaited += count;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (NetExternalChannel.Arrived < _awaited && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                System.Threading.Thread.Sleep(5);
            }
            if (NetExternalChannel.Arrived < _awaited)
            {
                _out.WriteLine("wait: timed out with " + NetExternalChannel.Arrived + " of " + _awaited + " spell messages arrived");
                _awaited = NetExternalChannel.Arrived;
            }
            Frames(1);
        }

        private void Press(InputAction action, int frames)
        {
            action.SetPressed(true);
            Frames(frames);
            action.SetPressed(false);
        }

        private void Hold(string key, int frames)
        {
            KeyCode code = (KeyCode)Enum.Parse(typeof(KeyCode), key, true);
            Key? modern = Enum.TryParse(key, true, out Key k) ? k : (Key?)null;
            Input.SetKey(code, true);
            if (modern != null) Keyboard.current[modern.Value].SetPressed(true);
            Frames(frames);
            Input.SetKey(code, false);
            if (modern != null) Keyboard.current[modern.Value].SetPressed(false);
        }

        // ------------------------------------------------------------ items

        private static ItemDefinition FindItem(string name)
        {
            if (ContentManifest.TryGetItem(name, out ItemDefinition item)
                || ContentManifest.TryGetItem(PluginGuid + ":" + name, out item))
            {
                return item;
            }
            return AsyncAssetLoading.Instance.itemDatabase.items.FirstOrDefault(i => i != null && i.name == name);
        }

        private bool Give(string name, string slot)
        {
            ItemDefinition definition = FindItem(name);
            if (definition == null)
            {
                _out.WriteLine("? no item named " + name);
                return true;
            }
            Equipment.EquippedItems[Slot(slot)] = new InventoryItem(definition);
            return true;
        }

        /// <summary>
        /// The slot's item when it is there and <paramref name="fits"/> it; otherwise null, once a line says what is missing:
        /// <paramref name="missing"/>, or that the slot is empty.
        /// </summary>
        private InventoryItem ItemIn(InventorySlot slot, Predicate<InventoryItem> fits = null, string missing = null)
        {
            if (Equipment.EquippedItems.TryGetValue(slot, out InventoryItem item) && (fits == null || fits(item))) return item;
            _out.WriteLine("? " + (missing ?? "nothing in " + slot));
            return null;
        }

        /// <summary>Takes a weapon in hand the way the game does: a copy of its prefab at the eyes, its counter on the HUD.</summary>
        private bool Draw(InventorySlot slot)
        {
            InventoryItem item = ItemIn(slot, i => i.itemDefinition is WeaponSO, "no weapon in " + slot);
            if (item == null) return true;
            var definition = (WeaponSO)item.itemDefinition;
            Holster();
            GameObject held = UnityEngine.Object.Instantiate(definition.prefab, Camera.main.transform);
            Weapon weapon = held.GetComponent<Weapon>();
            weapon.inventoryItem = item;
            weapon.weaponDefinition = definition;
            weapon.owner = PlayerUnit;
            held.SetActive(true);
            Equipment.CurrentHoldable = weapon;
            Equipment.lastEquippedWeapon = weapon;
            Equipment.weaponCurrentSlot = slot;
            PlayerHUD hud = UnityEngine.Object.FindAnyObjectByType<PlayerHUD>();
            if (definition.ammoCounterPrefab != null)
            {
                AmmoCounter counter = UnityEngine.Object.Instantiate(definition.ammoCounterPrefab, hud.transform);
                counter.gameObject.SetActive(true);
                hud._lastActiveAmmoCounter = counter;
            }
            return true;
        }

        /// <summary>An item lying on the floor, as loot drops it.</summary>
        private bool Drop(string name, Vector3 at)
        {
            ItemDefinition definition = FindItem(name);
            if (definition == null)
            {
                _out.WriteLine("? no item named " + name);
                return true;
            }
            var lying = new GameObject("Pickup_" + definition.name);
            lying.transform.position = at;
            Pickup pickup = lying.AddComponent<Pickup>();
            pickup.ItemSO = definition;
            pickup.inventoryData = new InventoryData { quantity = 1 };
            InteractionManager.Instance.pickups.Add(pickup);
            return true;
        }

        /// <summary>The player turns to look at a point: the body about the vertical, the eyes up or down.</summary>
        private void Look(Vector3 point)
        {
            Transform eyes = Camera.main.transform;
            Vector3 to = point - eyes.position;
            PlayerUnit.transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z).sqrMagnitude > 0f ? new Vector3(to.x, 0f, to.z) : PlayerUnit.transform.forward);
            eyes.rotation = Quaternion.LookRotation(to);
        }

        private void Holster()
        {
            Holdable held = Equipment.CurrentHoldable;
            if (held == null) return;
            Equipment.CurrentHoldable = null;
            UnityEngine.Object.Destroy(held.gameObject);
            PlayerHUD hud = UnityEngine.Object.FindAnyObjectByType<PlayerHUD>();
            if (hud._lastActiveAmmoCounter != null) UnityEngine.Object.Destroy(hud._lastActiveAmmoCounter.gameObject);
        }

        /// <summary>Uses a spell's scroll on an item, as the inventory does: only where it fits.</summary>
        private bool Inscribe(InventorySlot slot, string spell)
        {
            ItemDefinition scroll = FindItem("scroll_" + spell);
            InventoryItem item = ItemIn(slot, _ => scroll != null, "nothing in " + slot + " or no scroll of " + spell);
            if (item == null) return true;
            if (!item.IsEnchantmentCompatible(scroll.enchantment))
            {
                _out.WriteLine("The scroll of " + spell + " does not fit " + item.itemDefinition.name + ".");
                return true;
            }
            item.AddEnchantment(scroll, false);
            return true;
        }

        /// <summary>Fits an attachment or a calibre mod to an item, as the inventory does: only where it fits.</summary>
        private bool Fit(InventorySlot slot, string name)
        {
            ItemDefinition part = FindItem(name);
            InventoryItem item = ItemIn(slot, _ => part != null, "nothing in " + slot + " or no item named " + name);
            if (item == null) return true;
            if (part.modifiesCaliber != CaliberTypes.None ? !item.CanRecieveCaliberMod() : !item.IsAttachmentCompatible(part))
            {
                _out.WriteLine(name + " does not fit " + item.itemDefinition.name + ".");
                return true;
            }
            item.attachments.Add(part);
            return true;
        }

        /// <summary>The throw key: the slot's throwable comes to hand and is thrown.</summary>
        private bool Throw(InventorySlot slot)
        {
            InventoryItem item = ItemIn(slot);
            if (item == null) return true;
            var held = new GameObject(item.itemDefinition.name);
            ThrowableWeapon throwable = held.AddComponent<ThrowableWeapon>();
            throwable.inventoryItem = item;
            throwable.Throw();
            UnityEngine.Object.Destroy(held);
            return true;
        }

        /// <summary>Sets the item description up for an item and prints its rows top to bottom.</summary>
        private void Describe(InventoryItem item)
        {
            _inventory.itemDescription.Setup(item);
            PrintPanel();
        }

        private void PrintPanel()
        {
            Transform rows = _inventory.itemDescription.transform;
            for (int i = 0; i < rows.childCount; i++)
            {
                ItemDescriptionText row = rows.GetChild(i).GetComponent<ItemDescriptionText>();
                if (row != null) _out.WriteLine("| " + row.textComp.text);
            }
        }

        private bool Describe(InventorySlot slot)
        {
            InventoryItem item = ItemIn(slot);
            if (item == null) return true;
            Describe(item);
            return true;
        }

        /// <summary>The pointer rests on a carried item: its description shows.</summary>
        private bool Hover(string name)
        {
            ItemDefinition definition = FindItem(name);
            if (definition == null)
            {
                _out.WriteLine("? no item named " + name);
                return true;
            }
            Describe(new InventoryItem(definition));
            return true;
        }

        /// <summary>
        /// The mouse takes the described staff's inscribed row FROM and lets it go over row TO: just above
        /// that row's middle when moving up, just below it when moving down.
        /// </summary>
        private bool Drag(InventorySlot slot, int from, int to)
        {
            InventoryItem item = ItemIn(slot);
            if (item == null) return true;
            ItemDescription panel = _inventory.itemDescription;
            panel.Setup(item);
            List<ItemDescriptionText> rows = panel.enchantmentInUse;
            if (from < 1 || to < 1 || from > rows.Count || to > rows.Count)
            {
                _out.WriteLine("? the description of " + slot + " has " + rows.Count + " enchantment rows");
                return true;
            }
            var corners = new Vector3[4];
            ((RectTransform)rows[to - 1].transform).GetWorldCorners(corners);
            float height = corners[1].y - corners[0].y;
            Vector3 over = (corners[0] + corners[1]) / 2f + new Vector3(0f, to < from ? height / 4f : -height / 4f, 0f);
            var pointer = new PointerEventData
            {
                button = PointerEventData.InputButton.Left,
                position = RectTransformUtility.WorldToScreenPoint(null, over),
            };
            ItemDescriptionText held = rows[from - 1];
            held.GetComponent<IBeginDragHandler>()?.OnBeginDrag(pointer);
            _out.WriteLine("held: " + held.textComp.text);
            held.GetComponent<IDragHandler>()?.OnDrag(pointer);
            held.GetComponent<IEndDragHandler>()?.OnEndDrag(pointer);
            PrintPanel();
            return true;
        }

        private bool Price(InventorySlot slot)
        {
            InventoryItem item = ItemIn(slot);
            if (item == null) return true;
            _out.WriteLine("price of " + item.itemDefinition.name + ": " + item.PriceBase);
            return true;
        }

        /// <summary>Empties the oil reroll bench, then offers it the slot's item and a carried item, each to the first free slot that takes it.</summary>
        private bool Bench(InventorySlot slot, string name)
        {
            ItemDefinition other = FindItem(name);
            InventoryItem item = ItemIn(slot, _ => other != null, "nothing in " + slot + " or no item named " + name);
            if (item == null) return true;
            _bench.grids.ForEach(g => g.items.Clear());
            var placed = new List<string>();
            foreach (InventoryItem offered in new[] { item, new InventoryItem(other) })
            {
                SingleItemPerSlotGrid grid = _bench.grids.FirstOrDefault(g => g.items.Count == 0 && g.PassesFilter(offered));
                grid?.items.Add(offered);
                placed.Add(offered.itemDefinition.name + (grid == null ? " refused"
                    : grid.filterType == ItemFilterType.Oil ? " in the oil slot" : " in the any slot"));
            }
            _bench.UpdateCombination();
            _out.WriteLine("bench: " + string.Join(", ", placed) + "; reroll "
                + (_bench.itemsToReroll.Count == 0 ? "nothing" : string.Join(", ", _bench.itemsToReroll.Select(i => i.itemDefinition.name)))
                + ", confirm " + (_bench.rerollConfirmButton.interactable ? "on" : "off"));
            return true;
        }

        // ------------------------------------------------------------ loot, vendors and the developer menu

        private bool Loot(string table, int count)
        {
            if (!LootManager.Instance.lootTables.TryGetValue(table, out List<LootEntry> entries))
            {
                _out.WriteLine("? no loot table named " + table + " (" + string.Join(", ", LootManager.Instance.lootTables.Keys) + ")");
                return true;
            }
            Vector3 ahead = PlayerUnit.transform.position + PlayerUnit.transform.forward * 2f;
            var drawn = new List<ItemDefinition>();
            for (int i = 0; i < count; i++)
            {
                Pickup pickup = LootManager.Instance.SpawnLootFrom(entries, ahead, false, null);
                if (pickup != null) drawn.Add(pickup.ItemSO);
            }
            _out.WriteLine("loot " + table + ", " + count + " draws: " + Tally(drawn));
            return true;
        }

        private bool Restock(string vendorId, int count)
        {
            Vendor vendor = TradeManager.Instance.Find(vendorId);
            if (vendor == null)
            {
                _out.WriteLine("? no vendor named " + vendorId + " (" + string.Join(", ", TradeManager.Instance.vendors.Select(v => v.vendorId)) + ")");
                return true;
            }
            var stocked = new List<ItemDefinition>();
            for (int i = 0; i < count; i++)
            {
                vendor.Restock();
                stocked.AddRange(vendor.inStock);
            }
            _out.WriteLine("restock " + vendorId + ", " + count + " times: " + Tally(stocked));
            return true;
        }

        private static string Tally(List<ItemDefinition> items)
            => items.Count == 0 ? "nothing" : string.Join(", ", items.GroupBy(i => i.name).Select(g => g.Key + " x" + g.Count()));

        private void Menu()
        {
            _devTools.PopulateSpawnMenuItems();
            _out.WriteLine("menu: " + string.Join(", ", _devTools.itemListsByCategory.Select(c => c.Key + " " + c.Value.Count)));
        }

        // ------------------------------------------------------------ units and status

        private bool Spawn(string kind, Vector3 at)
        {
            if (!s_UnitKinds.TryGetValue(kind, out UnitSO definition))
            {
                _out.WriteLine("? no unit named " + kind + " (" + string.Join(", ", s_UnitKinds.Keys) + ")");
                return true;
            }
            definition.SpawnUnitAsync(GameManager.Instance, at, Quaternion.LookRotation(-at.normalized == Vector3.zero ? Vector3.back : -at.normalized)).Wait();
            return true;
        }

        /// <summary>A blow on the player: a sword's, or one from a unit numbered as the status lists them.</summary>
        private bool Hurt(float damage, int unit)
        {
            if (unit < 0 || unit > Units.Count)
            {
                _out.WriteLine("? no unit " + unit + " (" + Units.Count + " spawned)");
                return true;
            }
            PlayerUnit.ReceiveDamage(damage, unit == 0 ? new DamageSourceData { damageType = DamageTypes.SwordDamage }
                : new DamageSourceData { damageType = DamageTypes.Default, sourceUnit = Units[unit - 1] }, default, null);
            return true;
        }

        private static void Wall(Vector3 at)
        {
            var wall = new GameObject("Wall") { layer = GeometryLayer };
            wall.transform.position = at;
            BoxCollider box = wall.AddComponent<BoxCollider>();
            box.size = new Vector3(4f, 3f, 0.2f);
            box.center = new Vector3(0f, 1.5f, 0f);
        }

        // What the game keeps as attributes, with gear's modifiers on top; its other numbers are statuses.
        private static readonly EntityAttributes[] s_Attributes =
            { EntityAttributes.MaxHealth, EntityAttributes.DamageOutput, EntityAttributes.MissileDamageOutput, EntityAttributes.CrusaderDamage, EntityAttributes.Volatility };

        /// <summary>Sets a unit's attribute, or its status within the status's cap, as the game's effects do.</summary>
        private bool Stat(int index, string name, float value)
        {
            Unit unit = index == 0 ? PlayerUnit : index <= Units.Count ? Units[index - 1] : null;
            if (unit == null || !Enum.TryParse(name, true, out EntityAttributes attribute))
            {
                _out.WriteLine("? no unit " + index + " or no attribute named " + name);
                return true;
            }
            if (Array.IndexOf(s_Attributes, attribute) >= 0) unit.Stats.SetBaseAttribute(attribute, value);
            else unit.Stats.SetStatus(attribute, value, false);
            return true;
        }

        private void Status()
        {
            _out.WriteLine(string.Format(CultureInfo.InvariantCulture, "player health {0:0.#}/{1:0.#}, rounds {2}",
                PlayerUnit.Stats.GetStatus(EntityAttributes.Health), PlayerUnit.Stats.GetAttribute(EntityAttributes.MaxHealth),
                PlayerUnit.Stats.GetWorldResource(WorldResources.Ammunition)));
            PlayerHUD hud = UnityEngine.Object.FindAnyObjectByType<PlayerHUD>();
            _out.WriteLine(string.Format(CultureInfo.InvariantCulture, "view yaw {0:0.#} pitch {1:0.#}, crosshair {2}",
                _view.currentYAngle, _view.currentXAngle, hud.crosshairVisible ? "on" : "off"));
            AmmoCounter counter = hud._lastActiveAmmoCounter;
            _out.WriteLine("mana gauge " + (counter == null ? "(none)"
                : counter.storageText != null && counter.storageText.enabled ? "'" + counter.storageText.text + "'" : "(no text)"));
            if (global::UnholyRites.Staves.HeldStaff.Item != null)
            {
                ManaPool mana = global::UnholyRites.Plugin.Session.Mana;
                _out.WriteLine(string.Format(CultureInfo.InvariantCulture, "staff mana {0:0}/{1:0}", mana.Current, mana.Capacity));
            }
            foreach (var lying in UnityEngine.Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None)
                .GroupBy(p => p.ItemSO.name + " at " + p.transform.position.ToString("0.#")))
            {
                _out.WriteLine("pickup " + lying.Key + (lying.Count() > 1 ? " x" + lying.Count() : ""));
            }
            foreach (BloodDecal pool in UnityEngine.Object.FindObjectsByType<BloodDecal>(FindObjectsSortMode.None))
            {
                if (pool.data != null) _out.WriteLine("pool " + pool.data.bloodType + " at " + pool.transform.position.ToString("0.#"));
            }
            foreach (FireSpreader fire in UnityEngine.Object.FindObjectsByType<FireSpreader>(FindObjectsSortMode.None))
            {
                _out.WriteLine("fire " + fire.size + " at " + fire.transform.position.ToString("0.#"));
            }
            for (int i = 0; i < Units.Count; i++)
            {
                Npc unit = Units[i];
                if (unit == null) continue;
                string statuses = string.Join(", ", unit.Stats.statuses
                    .Where(s => s.Key != EntityAttributes.Health && s.Value != 0f)
                    .Select(s => s.Key + " " + s.Value.ToString("0.#", CultureInfo.InvariantCulture)));
                _out.WriteLine(string.Format(CultureInfo.InvariantCulture, "unit {0} {1} {2} health {3:0.#}/{4:0.#} at {5}{6}{7}",
                    i + 1, unit.name, unit.UnitState, unit.Stats.GetStatus(EntityAttributes.Health),
                    unit.Stats.GetAttribute(EntityAttributes.MaxHealth), unit.transform.position.ToString("0.#"),
                    statuses.Length > 0 ? ", " + statuses : "",
                    unit.lastKnockback != Vector3.zero ? ", knockback " + unit.lastKnockback.ToString("0.#") : ""));
            }
        }

        // ------------------------------------------------------------ configuration and saves

        /// <summary>The game's language loading routine, run to its end.</summary>
        private static void Language(string language)
        {
            IEnumerator routine = AsyncAssetLoading.Instance.LoadLanguage(language);
            while (routine.MoveNext())
            {
            }
        }

        /// <summary>Writes the value into the configuration file, then has the plug-in read it again.</summary>
        private bool Set(string sectionKey, string value)
        {
            int slash = sectionKey.IndexOf('/');
            if (slash <= 0) return false;
            string section = sectionKey.Substring(0, slash), key = sectionKey.Substring(slash + 1);
            var lines = new List<string>(File.ReadAllLines(ConfigPath));
            string current = null;
            bool done = false;
            for (int i = 0; i < lines.Count && !done; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("[", StringComparison.Ordinal)) current = t.Trim('[', ']');
                else if (current == section && t.StartsWith(key + " ", StringComparison.Ordinal) || current == section && t.StartsWith(key + "=", StringComparison.Ordinal))
                {
                    lines[i] = key + " = " + value;
                    done = true;
                }
            }
            if (!done)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + " = " + value);
            }
            File.WriteAllLines(ConfigPath, lines);
            PluginBehaviour.Config.Reload();
            return true;
        }

        /// <summary>Loads a save through the game, which the content library follows by sealing its manifest.</summary>
        public void LoadSave(bool cheats)
        {
            SulfurSaveState.Load(new SulfurSaveState { CHEATS_ENABLED = cheats });
        }

        // ------------------------------------------------------------ the game

        /// <summary>The game's assets: the item database and the unit kinds; the layers the game names.</summary>
        private static void MakeAssets()
        {
            if (s_Assets != null) return;
            LayerMask.SetLayerName(EntitiesLayer, "Entities");
            LayerMask.SetLayerName(PlayerLayer, "Player");
            LayerMask.SetLayerName(GeometryLayer, "Geometry");
            LayerMask.SetLayerName(DecalLayer, "Decals");
            s_Assets = new GameObject("AsyncAssetLoading");
            UnityEngine.Object.DontDestroyOnLoad(s_Assets);
            // The database fills itself with the game's stock items.
            s_Assets.AddComponent<AsyncAssetLoading>();
            // The game's shared sounds.
            SoundBank bank = s_Assets.AddComponent<SoundBank>();
            bank.soundUiOptionsMenuOpen = Sound("OptionsMenuOpen", 0.4f);
            bank.soundLadderStep = Sound("LadderStep", 0.25f);

            // Prefabs lie under an inactive root: the Molotov's flame and a puddle for each liquid.
            s_Prefabs = new GameObject("Prefabs");
            s_Prefabs.SetActive(false);
            var flame = new GameObject("MolotovFireParticle");
            flame.transform.SetParent(s_Prefabs.transform, false);
            flame.AddComponent<FireSpreader>();
            flame.AddComponent<Rigidbody>();
            s_Liquids = new BloodEffectData[Enum.GetValues(typeof(DecalType)).Length];
            for (int i = 0; i < s_Liquids.Length; i++)
            {
                var puddle = new GameObject(((DecalType)i) + "Decal") { layer = DecalLayer };
                puddle.transform.SetParent(s_Prefabs.transform, false);
                BloodDecal decal = puddle.AddComponent<BloodDecal>();
                decal.trigger = puddle.AddComponent<SphereCollider>();
                decal.trigger.isTrigger = true;
                s_Liquids[i] = ScriptableObject.CreateInstance<BloodEffectData>();
                s_Liquids[i].bloodType = (DecalType)i;
                s_Liquids[i].decalPrefab = decal;
                s_Liquids[i].radius = 1f;
            }
            // The corrosive liquid poisons what stands in it.
            EntityAttribute poison = ScriptableObject.CreateInstance<EntityAttribute>();
            poison.id = EntityAttributes.Poison;
            s_Liquids[(int)DecalType.Acid].statusToApply = poison;
            s_Liquids[(int)DecalType.Acid].value = 5f;
            s_Liquids[(int)DecalType.Acid].period = 0.5f;

            s_UnitKinds["grunt"] = UnitKind("grunt", new UnitId(1), UnitType.Humanoid);
            foreach (FieldInfo field in typeof(UnitIds).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                s_UnitKinds[field.Name] = UnitKind(field.Name, (UnitId)field.GetValue(null), UnitType.Humanoid);
            }
            // The poison wizard carries poison on its skin.
            s_UnitKinds[nameof(UnitIds.GoblinWizardPoison)].poisonOnTouch = 30f;
        }

        private static Sonity.SoundEvent Sound(string name, float length)
        {
            Sonity.SoundEvent sound = ScriptableObject.CreateInstance<Sonity.SoundEvent>();
            sound.name = name;
            sound.maxLength = length;
            return sound;
        }

        private static UnitSO UnitKind(string name, UnitId id, UnitType type)
        {
            UnitSO unit = ScriptableObject.CreateInstance<UnitSO>();
            unit.name = name;
            unit.id = id;
            unit.unitType = type;
            return unit;
        }

        /// <summary>The level: the game's services, a floor, the player with a camera at the eyes, the HUD.</summary>
        private void MakeLevel()
        {
            var services = new GameObject("Game");
            GameManager game = services.AddComponent<GameManager>();
            services.AddComponent<UIManager>();
            services.AddComponent<Sonity.SoundManager>();
            services.AddComponent<UnitManager>();
            services.AddComponent<LootManager>();
            services.AddComponent<TradeManager>();
            services.AddComponent<InteractionManager>();
            services.AddComponent<ProjectileSystem>().collisionLayers = 1 << GeometryLayer;
            services.AddComponent<BloodProjectileSystemNEW>().bloodEffectData = s_Liquids;
            services.AddComponent<AutoPool>().registeredPrefabs.AddRange(s_Liquids.Select(l => l.decalPrefab.gameObject));
            // The game's own rendering: the mesh and material its instanced projectiles are drawn with.
            SulfurCustomRendering rendering = services.AddComponent<SulfurCustomRendering>();
            rendering.projectileMesh = new Mesh { name = "ProjectileMesh" };
            rendering.projectileMaterial = new Material(Shader.Find("Sulfur/Projectiles")) { name = "ProjectileMaterial" };
            game.geometryLayer = 1 << GeometryLayer;
            // Each host is another run of a level.
            game.currentSeed = ++s_Runs;
            game.gameState = GameState.Playing;
            game.graphContext = new GraphContext { unitRoot = new GameObject("Units").transform };

            var floor = new GameObject("Floor") { layer = GeometryLayer };
            BoxCollider ground = floor.AddComponent<BoxCollider>();
            ground.size = new Vector3(200f, 1f, 200f);
            ground.center = new Vector3(0f, -0.5f, 0f);

            var body = new GameObject("Player") { layer = PlayerLayer };
            PlayerUnit = body.AddComponent<Unit>();
            PlayerUnit.isPlayer = true;
            PlayerUnit.faction = FactionIds.Player;
            PlayerUnit.Stats.SetBaseAttribute(EntityAttributes.MaxHealth, 100f);
            PlayerUnit.Initialize(null);
            PlayerUnit.faction = FactionIds.Player;
            CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 1f, 0f);
            Equipment = body.AddComponent<EquipmentManager>();
            Equipment.fireAction = _fire;
            Equipment.altFireAction = _aim;
            Equipment.controller = body.AddComponent<PerfectRandom.Sulfur.Core.Movement.ExtendedAdvancedWalkerController>();
            var eyes = new GameObject("Main Camera") { tag = "MainCamera" };
            eyes.transform.SetParent(body.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            eyes.AddComponent<Camera>();
            _view = eyes.AddComponent<ExtendedCameraController>();

            game.PlayerUnit = PlayerUnit;
            game.Players.Add(new Player { playerUnit = PlayerUnit });
            game.EquipmentManager = Equipment;
            new GameObject("HUD", typeof(RectTransform)).AddComponent<PlayerHUD>();

            // The inventory screen with its item description, the oil reroll bench (an oil slot and a slot
            // for anything) and the developer menu.
            _inventory = new GameObject("Inventory").AddComponent<InventoryUI>();
            _inventory.itemDescription = new GameObject("Description", typeof(RectTransform)).AddComponent<ItemDescription>();
            UIManager.Instance.InventoryUI = _inventory;
            _bench = new GameObject("OilRerollStation").AddComponent<OilRerollStation>();
            _bench.rerollConfirmButton = _bench.gameObject.AddComponent<Button>();
            foreach (ItemFilterType filter in new[] { ItemFilterType.Oil, ItemFilterType.None })
            {
                SingleItemPerSlotGrid grid = _bench.gameObject.AddComponent<SingleItemPerSlotGrid>();
                grid.filterType = filter;
                _bench.grids.Add(grid);
            }
            _devTools = new GameObject("DevTools").AddComponent<DevToolsManager>();
        }

        /// <summary>
        /// Destroys the level and the plug-in (whose OnDestroy unhooks it); the game's assets and
        /// the content library stay, as they do for the whole process in the game.
        /// </summary>
        public void Dispose()
        {
            var keep = new HashSet<GameObject> { s_Assets, s_Prefabs };
            if (Chainloader.PluginInfos.TryGetValue(ContentLibPlugin.Guid, out PluginInfo library)) keep.Add(library.Instance.gameObject);
            foreach (ItemDefinition item in AsyncAssetLoading.Instance.itemDatabase.items)
            {
                if (item != null && item.prefab != null) keep.Add(item.prefab.transform.root.gameObject);
                if (item is WeaponSO gun && gun.ammoCounterPrefab != null) keep.Add(gun.ammoCounterPrefab.transform.root.gameObject);
            }
            foreach (GameObject go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Objects hidden and kept out of saves outlive the level, as in the engine.
                if (go != null && go.transform.parent == null && !keep.Contains(go) && go.hideFlags != HideFlags.HideAndDontSave) UnityEngine.Object.DestroyImmediate(go);
            }
            Chainloader.PluginInfos.Remove(PluginGuid);
            SulfurSaveState.active = null;
            Keyboard.current = new Keyboard();
            Console.SetOut(_oldOut);
            Console.SetError(_oldError);
            if (_tempRoot != null)
            {
                try { Directory.Delete(_tempRoot, true); } catch (IOException) { }
            }
        }
    }
}
