// Stand-in for Valheim itself, not the real thing: the player and its equipment slots, containers,
// building pieces, workbenches, wards, localization and the message HUD, each with just what the mod
// and the example host use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Character : MonoBehaviour
{
    public bool m_dead;
    public bool m_inAttack;
    public bool m_inDodge;
    public bool m_swimming;

    public bool IsDead() => m_dead;
    public bool InAttack() => m_inAttack;
    public bool InDodge() => m_inDodge;
    public bool IsSwimming() => m_swimming;

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance.ShowMessage(type, msg);
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem, m_helmetItem,
        m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    private ItemDrop.ItemData m_noSlot;

    protected Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    private ref ItemDrop.ItemData Slot(ItemDrop.ItemData item, out bool equippable)
    {
        equippable = true;
        switch (item.m_shared.m_itemType)
        {
            case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.Tool: return ref m_rightItem;
            case ItemType.Shield: case ItemType.Bow: return ref m_leftItem;
            case ItemType.Helmet: return ref m_helmetItem;
            case ItemType.Chest: return ref m_chestItem;
            case ItemType.Legs: return ref m_legItem;
            case ItemType.Shoulder: return ref m_shoulderItem;
            case ItemType.Utility: return ref m_utilityItem;
            case ItemType.Trinket: return ref m_trinketItem;
            case ItemType.Ammo: return ref m_ammoItem;
            default: equippable = false; m_noSlot = null; return ref m_noSlot;
        }
    }

    // Takes the item's slot, unequipping what was in it.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is ignored in this stub, while the game uses it to decide whether
        // equip effects play.
        ref var slot = ref Slot(item, out var equippable);
        if (!equippable) return false;
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        ref var slot = ref Slot(item, out _);
        if (slot == item) slot = null;
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && Slot(item, out _) == item;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_teleporting;
    private readonly List<object> m_actionQueue = new List<object>();

    public long GetPlayerID() => Game.instance.GetPlayerProfile().GetPlayerID();
    public bool IsTeleporting() => m_teleporting;
    public void ClearActionQueue() => m_actionQueue.Clear();

    // Number keys 1..8 use the hotbar, unless a window blocks the game's input.
    private void Update()
    {
        if (this != m_localPlayer || GUIManager.IsInputBlocked) return;
        for (var n = 1; n <= 8; n++)
            if (Input.GetKeyDown(KeyCode.Alpha0 + n)) UseHotbarItem(n);
    }

    // 1-based: equips or unequips the item in hotbar cell n-1, or eats one of a consumable.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.m_inventory.FirstOrDefault(i => i.m_gridPos == new Vector2i(index - 1, 0));
        if (item == null) return;
        if (item.m_shared.m_itemType == ItemType.Consumable) m_inventory.RemoveItem(item, 1);
        else if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    private const string ItemsKey = "items";

    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_inUse;
    public ZNetView m_rootObjectOverride;
    public ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(name, null, m_width, m_height) { m_onChanged = Save };
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    // A private chest is its builder's alone.
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || GetComponent<Piece>().m_creator == playerID;

    public void Load()
    {
        var data = m_nview.GetZDO().GetByteArray(ItemsKey);
        if (data != null) m_inventory.Load(new ZPackage(data));
    }

    private void Save()
    {
        if (!m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ItemsKey, pkg.GetArray());
    }
}

public class TombStone : MonoBehaviour { }

public class Ship : MonoBehaviour { }

public class Vagon : MonoBehaviour { }

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public float GetStationBuildRange() => m_rangeBuild;
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabled = true;
    public long m_creator;
    public List<long> m_permitted = new List<long>();

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    // False inside an enabled ward that the local player neither owns nor is permitted in.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        var player = Player.m_localPlayer.GetPlayerID();
        return !s_allAreas.Any(a => a.m_enabled && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius
            && a.m_creator != player && !a.m_permitted.Contains(player));
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public int m_amountPerLevel;
        public bool m_recover;
    }

    public string m_name = "";
    public string m_description = "";
    public Requirement[] m_resources = new Requirement[0];
    public long m_creator;

    // The hammer asks before removing: a container that holds items stays.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved()
    {
        var container = GetComponent<Container>();
        return container == null || container.GetInventory().m_inventory.Count == 0;
    }
}

public class WearNTear : MonoBehaviour
{
    public Action m_onDestroyed;

    public void Destroy()
    {
        m_onDestroyed?.Invoke();
        Destroy(gameObject);
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // Replaces each $token found in the table.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public readonly List<(MessageType type, string text)> m_messages = new List<(MessageType, string)>();

    public void ShowMessage(MessageType type, string text) => m_messages.Add((type, text));
}

public class InventoryGui
{
    public static InventoryGui instance;

    public ItemDrop.ItemData m_dragItem;
}

// The game's text windows; none of them opens here.
public class Chat
{
    public static Chat instance;

    public bool HasFocus() => false;
}

public class Console
{
    public static bool IsVisible() => false;
}

public class TextInput
{
    public static bool IsVisible() => false;
}

public class Menu
{
    public static bool IsVisible() => false;
}
