using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GearHeim.Example
{
    // Does the game's part: builds a small world, loads the plug-in as BepInEx does, and carries out a
    // session's commands, reporting what the player would see.
    public class Host
    {
        public const long SessionId = 7001;
        /// <summary>
        /// Used both as the local profile's player ID and as m_creator of every piece Place builds,
        /// so the two match.
        /// </summary>
        public const long PlayerId = 4242;

        /// <summary>
        /// Each row becomes one item prefab: GameObject name, localization token (stored with a
        /// leading "$" as the item's m_name), the label that token maps to, item type and stack
        /// limit.
        /// </summary>
        private static readonly (string prefab, string token, string label, ItemDrop.ItemData.ItemType type, int maxStack)[] Items =
        {
            ("SwordBronze", "item_sword_bronze", "Bronze sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1),
            ("ShieldWood", "item_shield_wood", "Wood shield", ItemDrop.ItemData.ItemType.Shield, 1),
            ("HelmetLeather", "item_helmet_leather", "Leather helmet", ItemDrop.ItemData.ItemType.Helmet, 1),
            ("ArrowFlint", "item_arrow_flint", "Flint arrow", ItemDrop.ItemData.ItemType.Ammo, 100),
            ("CookedMeat", "item_meat_cooked", "Cooked meat", ItemDrop.ItemData.ItemType.Consumable, 20),
            ("Bow", "item_bow", "Crude bow", ItemDrop.ItemData.ItemType.Bow, 1),
            ("PickaxeAntler", "item_pickaxe_antler", "Antler pickaxe", ItemDrop.ItemData.ItemType.Tool, 1),
            ("FineWood", "item_finewood", "Fine wood", ItemDrop.ItemData.ItemType.Material, 50),
            ("Bronze", "item_bronze", "Bronze", ItemDrop.ItemData.ItemType.Material, 50),
        };

        public readonly Player Player;
        public readonly Container Chest;
        public readonly GearHeimPlugin Plugin;
        private readonly GameObject m_chestPrefab;
        private int m_shown;

        public Host()
        {
            // A new world replaces the last one, plug-in included.
            Frame.Unload();
            // Input blocking is static in GUIManager, so it is cleared here rather than carried
            // over from a window left open in the previous world.
            GUIManager.BlockInput(false);
            MessageHud.instance = new MessageHud();
            ZDOMan.instance = new ZDOMan(SessionId);
            ZNet.instance = new ZNet();
            Game.instance = new Game { m_playerProfile = new PlayerProfile { m_playerID = PlayerId } };
            InventoryGui.instance = new InventoryGui();
            ObjectDB.instance = new ObjectDB();
            ZNetScene.instance = new ZNetScene();
            GUIManager.CustomGUIFront = new GameObject("CustomGUIFront");
            // The translation table is emptied, so only these keys and the item tokens added below
            // resolve; Name depends on it.
            var words = Localization.instance.m_translations;
            words.Clear();
            words["KEY_Use"] = "E";
            words["piece_noaccess"] = "You don't have access to this.";
            foreach (var (prefab, token, label, type, maxStack) in Items)
            {
                var go = Prefab(prefab);
                var drop = go.AddComponent<ItemDrop>();
                drop.m_itemData.m_dropPrefab = go;
                drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$" + token, m_maxStackSize = maxStack, m_itemType = type };
                ObjectDB.instance.m_items.Add(go);
                words[token] = label;
            }

            // Listed in ZNetScene, which is where CustomPiece looks up the base prefab it clones.
            m_chestPrefab = Prefab("piece_chest");
            m_chestPrefab.AddComponent<ZNetView>();
            m_chestPrefab.AddComponent<Piece>().m_name = "$piece_chestwooden";
            m_chestPrefab.AddComponent<Container>();
            m_chestPrefab.AddComponent<WearNTear>();
            ZNetScene.instance.m_prefabs.Add(m_chestPrefab);

            var bench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
            bench.m_name = "$piece_workbench";

            var go2 = new GameObject("Player");
            // The chests go to x = -3 and x = 3, so the one at x = 3 is the nearer (2 against 4
            // units).
            go2.transform.position = new Vector3(1, 0, 0);
            Player = go2.AddComponent<Player>();
            Player.m_localPlayer = Player;
            // Grid cells are (x, y): sword, shield and helmet are equipped; arrows, meat, bow and
            // pickaxe sit unequipped.
            Player.EquipItem(Give("SwordBronze", 1, 0, 0));
            Player.EquipItem(Give("ShieldWood", 1, 1, 0));
            Player.EquipItem(Give("HelmetLeather", 1, 0, 1));
            Give("ArrowFlint", 20, 3, 0);
            Give("CookedMeat", 5, 4, 0);
            Give("Bow", 1, 1, 1);
            Give("PickaxeAntler", 1, 2, 1);

            Chest = Place(m_chestPrefab, -3, 0).GetComponent<Container>();
            Chest.GetInventory().AddItem(Item("ArrowFlint", 80));
            Chest.GetInventory().AddItem(Item("CookedMeat", 10));

            // BepInEx: the plug-in is a component on a manager object.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<GearHeimPlugin>();
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            Place(PieceManager.Instance.GetPiece(GearHeimPlugin.ChestPrefab).PiecePrefab, 3, 0);
        }

        public IEnumerable<string> Messages => MessageHud.instance.m_messages.Select(m => m.text);

        // Places a piece as the hammer does: a live copy of the prefab, built by the player.
        public GameObject Place(GameObject prefab, float x, float z)
        {
            var go = Object.Instantiate(prefab, new Vector3(x, 0, z), Quaternion.identity);
            // The creator is set while the clone is still inactive (these prefabs are inactive and
            // Instantiate keeps that), so the Awake calls from SetActive already see it.
            go.GetComponent<Piece>().m_creator = PlayerId;
            go.SetActive(true);
            return go;
        }

        public ItemDrop.ItemData Item(string prefab, int stack = 1)
        {
            // The name must be one of the item prefabs registered in the constructor; the stack is
            // set on the Clone result.
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            return item;
        }

        private ItemDrop.ItemData Give(string prefab, int stack, int x, int y)
        {
            var item = Item(prefab, stack);
            item.m_gridPos = new Vector2i(x, y);
            // Added straight to the inventory's item list, so each item keeps exactly the grid
            // cell given.
            Player.GetInventory().m_inventory.Add(item);
            return item;
        }

        private static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Only active LoadoutChest components count, ordered by straight-line distance to the
        /// player; null when there are none. With the player at (1, 0, 0) and chests at x = 3 and x
        /// = -3, the distances are 2 and 4, so x = 3 wins.
        /// </summary>
        public LoadoutChest NearestChest() => Object.FindObjectsByType<LoadoutChest>(FindObjectsSortMode.None)
            .OrderBy(c => Vector3.Distance(c.transform.position, Player.transform.position)).FirstOrDefault();

        /// <summary>
        /// Resolves the "$token" name through the table filled in the constructor, e.g. "$item_bow"
        /// gives "Crude bow".
        /// </summary>
        private static string Name(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);

        // Carries out one command and returns what it shows: new messages, then the open menu.
        public string Run(string line)
        {
            // Splits off only the command word: "click Take all 2" gives "click" and "Take all 2";
            // args splits that rest again for walk and build.
            var words = line.Trim().Split(' ', 2);
            var arg = words.Length > 1 ? words[1].Trim() : "";
            var args = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var output = new StringBuilder();
            // Looked up once before the command runs, from the player's position at that moment.
            var chest = NearestChest();
            switch (words[0])
            {
                case "press":
                    // Read as a BepInEx shortcut: "E + LeftShift" gives main key E with modifier
                    // LeftShift, and all of them are held for exactly one frame.
                    var keys = KeyboardShortcut.Deserialize(arg);
                    Frame.Run(keys.Modifiers.Prepend(keys.MainKey).ToArray());
                    break;
                case "type":
                    var field = MenuParts<InputField>().FirstOrDefault();
                    if (field != null) field.text = arg;
                    break;
                case "click":
                    // A trailing positive number picks among buttons whose label starts with the
                    // rest. "click Take 2" clicks the second match; "click Take" and "click Row 0"
                    // (0 is not positive, so the label stays "Row 0") take the first.
                    var last = arg.LastIndexOf(' ');
                    var nth = last > 0 && int.TryParse(arg.Substring(last + 1), out var n) ? n : 0;
                    var label = nth > 0 ? arg.Substring(0, last) : arg;
                    var button = MenuParts<Button>().Where(b => ButtonLabel(b).StartsWith(label)).Skip(Math.Max(nth, 1) - 1).FirstOrDefault();
                    if (button == null) output.AppendLine($"No button '{label}'.");
                    else button.onClick.Invoke();
                    break;
                case "look":
                    output.AppendLine(chest != null ? ((Hoverable)chest).GetHoverText() : "No Loadout Chest here.");
                    break;
                case "use":
                    if (chest != null) ((Interactable)chest).Interact(Player, false, false);
                    break;
                case "equip":
                    // Matches the localized name case-insensitively or the prefab name exactly, so
                    // "bronze sword" and "SwordBronze" both work; an equipped item is unequipped
                    // instead.
                    var item = Player.GetInventory().m_inventory.FirstOrDefault(i =>
                        string.Equals(Name(i), arg, StringComparison.OrdinalIgnoreCase) || i.m_dropPrefab.name == arg);
                    if (item == null) output.AppendLine($"No '{arg}' in the inventory.");
                    else if (Player.IsItemEquiped(item)) Player.UnequipItem(item);
                    else if (!Player.EquipItem(item)) output.AppendLine($"{Name(item)} can't be equipped.");
                    break;
                case "inv":
                    // Bag items row by row, then by column; after them, every active ItemDrop,
                    // which leaves out the inactive item prefabs.
                    foreach (var i in Player.GetInventory().m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                        output.AppendLine($"({i.m_gridPos.x},{i.m_gridPos.y}) {Name(i)} x{i.m_stack}{(Player.IsItemEquiped(i) ? " [equipped]" : "")}");
                    foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                        output.AppendLine($"on the ground at {d.transform.position}: {Name(d.m_itemData)} x{d.m_itemData.m_stack}{(d.m_itemData.m_customData.Count > 0 ? " (tagged)" : "")}");
                    break;
                case "walk":
                    // Invariant culture, so "2.5" parses the same in any locale; the height stays
                    // 0.
                    Player.transform.position = new Vector3(Number(args[0]), 0, Number(args[1]));
                    break;
                case "build":
                    Place(PieceManager.Instance.GetPiece(GearHeimPlugin.ChestPrefab).PiecePrefab, Number(args[0]), Number(args[1]));
                    break;
                case "remove":
                case "break":
                    if (chest == null) output.AppendLine("No Loadout Chest here.");
                    else if (words[0] == "remove" && !chest.GetComponent<Piece>().CanBeRemoved()) output.AppendLine("The Loadout Chest can't be removed.");
                    else
                    {
                        chest.GetComponent<WearNTear>().Destroy();
                        output.AppendLine("The Loadout Chest is gone.");
                    }
                    break;
                default:
                    output.AppendLine($"Unknown command '{words[0]}'.");
                    break;
            }
            // Output order: the command's own lines, then the new HUD messages, then the open
            // window.
            return output.Append(NewMessages()).Append(MenuText()).ToString();
        }

        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private string NewMessages()
        {
            var text = new StringBuilder();
            var all = MessageHud.instance.m_messages;
            // m_shown persists between calls, so each message is printed once.
            for (; m_shown < all.Count; m_shown++)
                text.AppendLine(all[m_shown].type == MessageHud.MessageType.TopLeft ? $"(top left) {all[m_shown].text}" : all[m_shown].text);
            return text.ToString();
        }

        private static IEnumerable<Transform> MenuRows()
        {
            var front = GUIManager.CustomGUIFront.transform;
            // Rows are the direct children of the first window under CustomGUIFront; with no
            // window open, the sequence is empty.
            return front.childCount == 0 ? Enumerable.Empty<Transform>()
                : Enumerable.Range(0, front.GetChild(0).childCount).Select(front.GetChild(0).GetChild);
        }

        private static IEnumerable<T> MenuParts<T>() where T : class => MenuRows().Select(r => r.gameObject.GetComponent<T>()).Where(c => c != null);

        /// <summary>
        /// Expects the label Text as the button's first child, as GUIManager.CreateButton makes it.
        /// </summary>
        private static string ButtonLabel(Button button) => button.transform.GetChild(0).gameObject.GetComponent<Text>().text;

        private static string MenuText()
        {
            var text = new StringBuilder();
            foreach (var row in MenuRows())
            {
                var go = row.gameObject;
                // A button shows as [label] and an input field as Name: [its text]; any other row
                // is printed as its Text.
                var line = go.GetComponent<Button>() is Button b ? $"[{ButtonLabel(b)}]"
                    : go.GetComponent<InputField>() is InputField f ? $"Name: [{f.text}]"
                    : go.GetComponent<Text>().text;
                text.AppendLine("  | " + line);
            }
            return text.ToString();
        }
    }
}
