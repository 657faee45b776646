/*
 * Reads and writes two custom-data keys that tie an item to a loadout id and an entry index.
 * LoadoutOf returns null when the item is untagged, and EntryOf returns -1 when the key is missing
 * or not an integer. Clear removes both keys.
 */
namespace GearHeim
{
    // Marks on items that belong to a loadout, kept in the item's custom data.
    internal static class Tags
    {
        public const string Loadout = "GearHeim.Loadout";
        public const string Entry = "GearHeim.Entry";

        public static string LoadoutOf(ItemDrop.ItemData item)
        {
            return item.m_customData.TryGetValue(Loadout, out var id) ? id : null;
        }

        public static int EntryOf(ItemDrop.ItemData item)
        {
            return item.m_customData.TryGetValue(Entry, out var id) && int.TryParse(id, out var n) ? n : -1;
        }

        public static void Set(ItemDrop.ItemData item, string loadoutId, int entry)
        {
            item.m_customData[Loadout] = loadoutId;
            // The index is stored as text, since custom data holds strings, and EntryOf parses it
            // back.
            item.m_customData[Entry] = entry.ToString();
        }

        public static void Clear(ItemDrop.ItemData item)
        {
            item.m_customData.Remove(Loadout);
            item.m_customData.Remove(Entry);
        }
    }
}
