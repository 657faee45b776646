using System.Collections.Generic;
using System.Linq;

namespace GearHeim
{
    // What actually survives the world file. Inventory carries its own ZPackage codec, so the items of each loadout
    // are saved through a scratch inventory rather than another codec.
    internal static class LoadoutStorage
    {
        /// <summary>
        /// Read rejects any other value, and LoadoutChest then treats the chest as unreadable. It
        /// must change whenever the layout written below changes.
        /// </summary>
        private const int Version = 1;

        // Size of the scratch inventory a loadout's items are saved through.
        private const int ScratchWidth = 8;
        private const int ScratchHeight = 32;

        public static byte[] Write(List<StoredLoadout> loadouts)
        {
            var pkg = new ZPackage();
            pkg.Write(Version);
            pkg.Write(loadouts.Count);
            // Per loadout: def, checked-out flag, then the items as one byte array.
            foreach (var l in loadouts)
            {
                l.Def.Write(pkg);
                pkg.Write(l.CheckedOut);
                pkg.Write(SaveItems(l.Items));
            }
            return pkg.GetArray();
        }

        // Hover callers read defs only and just count the items.
        public static List<StoredLoadout> Read(byte[] data, bool withItems = true)
        {
            var result = new List<StoredLoadout>();
            if (data == null || data.Length == 0)
            {
                return result;
            }
            var pkg = new ZPackage(data);
            var version = pkg.ReadInt();
            if (version != Version)
            {
                throw new System.InvalidOperationException($"Unknown loadout data version {version} (made by a newer GearHeim?)");
            }
            var count = pkg.ReadInt();
            for (var i = 0; i < count; i++)
            {
                var def = LoadoutDef.Read(pkg);
                var checkedOut = pkg.ReadBool();
                // Always consume the item blob even when the caller doesn't want the items: the next def's reads
                // depend on walking past it.
                var bytes = pkg.ReadByteArray();
                var items = withItems ? LoadItems(bytes) : new List<ItemDrop.ItemData>();
                result.Add(new StoredLoadout
                {
                    Def = def,
                    CheckedOut = checkedOut,
                    Items = items,
                    ItemCount = withItems ? items.Count : CountItems(bytes)
                });
            }
            return result;
        }

        private static byte[] SaveItems(List<ItemDrop.ItemData> items)
        {
            var scratch = new Inventory("GearHeim", null, ScratchWidth, ScratchHeight);
            for (var i = 0; i < items.Count; i++)
            {
                // Clones so that clearing m_equipped and moving the grid position leave the live
                // items unchanged.
                var item = items[i].Clone();
                item.m_equipped = false;
                // Item i goes to slot (i % 8, i / 8), so item 10 lands at (2, 1). The grid holds 8
                // x 32 = 256 items.
                item.m_gridPos = new Vector2i(i % ScratchWidth, i / ScratchWidth);
                scratch.m_inventory.Add(item);
            }
            var pkg = new ZPackage();
            scratch.Save(pkg);
            return pkg.GetArray();
        }

        // Just the item count from the saved inventory's header, without loading the items.
        private static int CountItems(byte[] data)
        {
            // Six bytes cover the int and the ushort read below.
            if (data == null || data.Length < 6)
            {
                return 0;
            }
            var pkg = new ZPackage(data);
            // Skips the leading int; the ushort after it is taken as the count.
            pkg.ReadInt();
            return pkg.ReadUShort();
        }

        private static List<ItemDrop.ItemData> LoadItems(byte[] data)
        {
            var scratch = new Inventory("GearHeim", null, ScratchWidth, ScratchHeight);
            if (data != null && data.Length > 0)
            {
                scratch.Load(new ZPackage(data));
            }
            // Returns a new list.
            return scratch.m_inventory.ToList();
        }
    }
}
