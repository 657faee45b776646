/*
 * Restocks a loadout entry from ordinary containers in the base area. Take walks the containers
 * that Sources returns, which are usable ones inside the area ordered by distance from the area's
 * origin, and removes matching stacks until the requested amount is met. Matches accepts only
 * items with the entry's prefab name, its quality, the given world level and no loadout tag, so
 * gear that already belongs to a loadout is never pulled.
 */
using System.Linq;
using UnityEngine;

namespace GearHeim
{
    // Ordinary chests within the base area as a source of stackables for restocking a loadout.
    internal static class ChestSupply
    {
        /// <summary>
        /// Returns how many were removed, which is less than amount when the chests run short.
        /// Example: amount 20, the nearest chest holds stacks of 12 and 5 and the next holds 10, so
        /// it takes 12, then 5, then 3, and returns 20.
        /// </summary>
        public static int Take(Player player, BaseArea area, LoadoutEntry entry, int worldLevel, int amount, out ItemDrop.ItemData template)
        {
            template = null;
            if (amount <= 0)
            {
                return 0;
            }
            var taken = 0;
            foreach (var container in Sources(player, area))
            {
                var inventory = container.GetInventory();
                // Containers with no match are skipped before ownership is claimed, so only chests
                // that contribute change owner.
                if (!inventory.m_inventory.Any(i => Matches(i, entry, worldLevel)))
                {
                    continue;
                }
                // Take ownership and reload, so the removal is made against the chest's current contents and is saved.
                if (!container.m_nview.IsOwner())
                {
                    container.m_nview.ClaimOwnership();
                    container.Load();
                }
                // Iterates a copy, since removing items changes the inventory list.
                foreach (var item in inventory.m_inventory.ToList())
                {
                    if (!Matches(item, entry, worldLevel))
                    {
                        continue;
                    }
                    var removed = Mathf.Min(amount - taken, item.m_stack);
                    // Cloned before removal. Only the first stack taken from becomes the template,
                    // and the template stays null when nothing matched.
                    template ??= item.Clone();
                    inventory.RemoveItem(item, removed);
                    taken += removed;
                    if (taken >= amount)
                    {
                        return taken;
                    }
                }
            }
            return taken;
        }

        // -1 as world level matches any level.
        private static bool Matches(ItemDrop.ItemData item, LoadoutEntry entry, int worldLevel)
        {
            return item.m_dropPrefab != null
                && item.m_dropPrefab.name == entry.Prefab
                && item.m_quality == entry.Quality
                && (worldLevel < 0 || item.m_worldLevel == worldLevel)
                && Tags.LoadoutOf(item) == null;
        }

        private static System.Collections.Generic.IEnumerable<Container> Sources(Player player, BaseArea area)
        {
            var playerId = player.GetPlayerID();
            // Every usable container in the area, nearest first.
            var containers = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
            return containers
                .Where(c => IsUsable(c, playerId) && area.Contains(c.transform.position))
                .OrderBy(c => area.DistanceFrom(c.transform.position));
        }

        private static bool IsUsable(Container c, long playerId)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid())
            {
                return false;
            }
            if (c.GetInventory() == null)
            {
                return false;
            }
            if (c.GetComponent<TombStone>() != null)
            {
                return false;
            }
            // Containers on ships and carts are left alone.
            if (c.m_rootObjectOverride != null || c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null)
            {
                return false;
            }
            // The ZDO flag also catches a container that is open on another client.
            if (c.IsInUse() || c.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
            {
                return false;
            }
            if (!c.CheckAccess(playerId))
            {
                return false;
            }
            // The ward check applies only to containers that ask for it.
            if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
            {
                return false;
            }
            return true;
        }
    }
}
