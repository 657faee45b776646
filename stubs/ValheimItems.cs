// Stand-in for Valheim's items, not the real thing: item data with custom data, the item database,
// items dropped on the ground, and an inventory grid with its own binary codec (an int version and an
// int count, then each item with its prefab name, stack, cell, quality, variant, world level,
// equipped flag and custom data; loading rebuilds each item from its prefab in ObjectDB).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 1000 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
}

public class ObjectDB
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Puts a copy of the item, with the given amount, on the ground.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // This stub creates a bare object named after the drop prefab and adds a fresh ItemDrop,
        // where Valheim instantiates the drop prefab itself; the rotation argument is ignored
        // here.
        var go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : "item");
        go.transform.position = position;
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, TwoHandedWeapon, Shoulder, Utility, Tool, Trinket }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public ItemType m_itemType;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            var clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }
    }
}

public class Inventory
{
    private const int Version = 1;

    private readonly int m_width;
    private readonly int m_height;

    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The name and background sprite are ignored in this stub, while Valheim keeps both on the
    /// inventory.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    // Tops up stacks of the same item first, then takes the first free cell.
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var stack in m_inventory)
        {
            if (item.m_stack == 0) break;
            if (stack == item || stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality
                || stack.m_worldLevel != item.m_worldLevel) continue;
            var moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            if (moved <= 0) continue;
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        var added = item.m_stack == 0;
        if (!added)
        {
            var taken = new HashSet<Vector2i>(m_inventory.Select(i => i.m_gridPos));
            var free = Enumerable.Range(0, m_width * m_height).Select(n => new Vector2i(n % m_width, n / m_width))
                .Where(p => !taken.Contains(p)).ToList();
            if (free.Count > 0)
            {
                item.m_gridPos = free[0];
                m_inventory.Add(item);
                added = true;
            }
        }
        Changed(added, false);
        return added;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, true);
        return true;
    }

    public void Changed(bool added, bool removed) => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        // The saved version is read and thrown away here, so every field is always read the same
        // way, whereas Valheim's own Inventory.Load branches on that version.
        pkg.ReadInt();
        var count = pkg.ReadInt();
        for (var n = 0; n < count; n++)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            var item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_worldLevel = pkg.ReadInt();
            item.m_equipped = pkg.ReadBool();
            item.m_customData = new Dictionary<string, string>();
            var custom = pkg.ReadInt();
            for (var c = 0; c < custom; c++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab != null) m_inventory.Add(item);
        }
    }
}
