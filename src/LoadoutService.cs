using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace GearHeim;

/// <summary>
/// The swap itself, shared by every way of changing loadouts so they can't drift apart.
///
/// Every change is save-first: the new state is written to the chest before a single item
/// moves. If the write fails the player keeps their gear and nothing is lost.
///
/// Anything that has to be handed back goes into the player's inventory or, failing that, on
/// the ground.
/// </summary>
internal static class LoadoutService
{
    private const string WornKey = "GearHeim.Worn";

    /// <summary>Name given to the gear saved when you switch off an unsaved set.</summary>
    private const string LastWornName = "Last worn";

    // ------------------------------------------------------------------ queries

    public static LoadoutDef GetWorn(Player player)
    {
        // Returns null when no saved set is worn.
        return player.m_customData.TryGetValue(WornKey, out var s) ? LoadoutDef.FromBase64(s) : null;
    }

    private static void SetWorn(Player player, LoadoutDef def)
    {
        // A null def removes the key, so GetWorn returns null afterwards.
        if (def == null) player.m_customData.Remove(WornKey);
        else player.m_customData[WornKey] = def.ToBase64();
    }

    /// <summary>All of your loadouts in this base. A loadout stored in more than one chest (a
    /// half-finished move) appears once, and a stored copy is preferred over a checked out one
    /// so the list never claims a switch would work when the set actually isn't there.</summary>
    public static List<LoadoutListing> List(Player player, BaseArea area)
    {
        var owner = player.GetPlayerID();
        var byId = new Dictionary<string, LoadoutListing>();

        foreach (var chest in LoadoutChest.InArea(area))
        foreach (var stored in chest.Peek())
        {
            if (stored.Def.Owner != owner) continue;
            var isStored = !stored.CheckedOut; // a checked out copy still shows, just not as stored
            // A copy is kept if it is the first seen for its id, or if it is stored and replaces a
            // checked-out copy. Chest order decides between two stored copies.
            if (!byId.TryGetValue(stored.Def.Id, out var existing) ||
                (!existing.Stored && isStored))
            {
                byId[stored.Def.Id] = new LoadoutListing
                {
                    Def = stored.Def, Chest = chest, Stored = isStored, ItemCount = stored.ItemCount
                };
            }
        }

        var worn = GetWorn(player);
        if (worn != null)
        {
            // The worn set always shows as worn and never as stored. If no chest holds it, the
            // listing has no Chest, which Delete reads as worn-only.
            if (!byId.TryGetValue(worn.Id, out var listing)) byId[worn.Id] = listing = new LoadoutListing();
            listing.Def = worn;
            listing.Worn = true;
            listing.Stored = false;
        }

        // The number keys index into this name order, compared case-insensitively, so the order
        // must match what the menu shows.
        return byId.Values.OrderBy(l => l.Def.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // ------------------------------------------------------------------ switching

    /// <summary>Wear the loadout at a number key (0-based). The number keys always mean the
    /// same set here, so this resolves from a fresh read rather than the menu's last one.</summary>
    public static void SwitchToListed(Player player, int index)
    {
        var here = BaseArea.For(player.transform.position);
        if (!RequireArea(player, here)) return;
        var items = List(player, here);
        // The index is 0-based but the message is 1-based, so index 2 reports "#3".
        if (index < 0 || index >= items.Count) { Message(player, $"No loadout #{index + 1} here."); return; }
        Switch(player, items[index].Def.Id);
    }

    public static void Switch(Player player, string targetId)
    {
        if (!CanAct(player)) return;
        var area = BaseArea.For(player.transform.position);
        if (!RequireArea(player, area)) return;

        var worn = GetWorn(player);
        if (worn != null && worn.Id == targetId) { Message(player, $"You're already wearing '{worn.Name}'."); return; }

        // Only stored copies can be switched to. A worn or checked-out copy is skipped.
        var listing = List(player, area).FirstOrDefault(l => l.Def.Id == targetId && l.Stored);
        if (listing == null) { Message(player, "That loadout isn't stored in a Loadout Chest in this base."); return; }

        var chest = listing.Chest;
        chest.WithAccess(() => DoSwitch(player, chest, targetId));
    }

    private static void DoSwitch(Player player, LoadoutChest chest, string targetId)
    {
        // Everything below is decided from a forced reload of the chest, but the player can
        // still have moved items while that was happening. Bail out before anything is read
        // off them, so a cancelled switch really does change nothing.
        if (!CanAct(player)) return;

        // The player may have moved between the request and this callback, so the area and chest
        // position are checked again.
        var area = BaseArea.For(player.transform.position);
        if (!area.IsValid || !area.Contains(chest.Position))
        {
            Message(player, "You've left the base.");
            return;
        }

        var loadouts = chest.Load();
        // The target is looked up again in the fresh load. It must still be stored, not checked
        // out, and owned by this player.
        var target = loadouts.FirstOrDefault(l =>
            l.Def.Id == targetId && !l.CheckedOut && l.Def.Owner == player.GetPlayerID());
        if (chest.IsCorrupt || target == null) { Message(player, "That loadout is no longer in the chest."); return; }

        var worn = GetWorn(player);
        // Stale tags are cleared before items are picked by tag, so a leftover tag can't pull a
        // foreign item into the worn set.
        ClearOrphanTags(player, worn);

        var inv = player.GetInventory();
        var incoming = target.Items;

        // The worn set: its tagged items if a saved set is worn, otherwise the current gear
        // under a name that isn't taken.
        List<ItemDrop.ItemData> wornItems;
        LoadoutDef wornDef;
        if (worn != null)
        {
            wornDef = worn;
            wornItems = inv.m_inventory.Where(i => Tags.LoadoutOf(i) == worn.Id).ToList();
        }
        else
        {
            wornItems = CurrentGear(player);
            // With an unsaved worn set and no gear, there is no worn set to store.
            wornDef = wornItems.Count > 0 ? NewDef(player, UniqueName(player, area, LastWornName)) : null;
        }

        // Stackable slots the saved set lacks may be filled from nearby chests, so room for
        // them is reserved in the plan.
        if (!PlanPlacement(player, target.Def, incoming, wornItems, MissingStackEntries(target.Def, incoming),
                out var placement, out var error))
        {
            Message(player, error);
            return;
        }

        // Only unsaved gear is captured. A saved worn set keeps the entries it was stored with.
        if (wornDef != null && worn == null) Capture(wornDef, wornItems);

        // Restock the worn set while the incoming items are still on the player, so one item
        // type needed by both sets can switch between them in a single move. Everything added
        // is kept so an abort takes back exactly what it put where.
        var toReturn = new List<ItemDrop.ItemData>();
        var storedMissing = new List<string>();
        // Without trackTopUps, only brand-new stacks for the worn set are recorded in toReturn,
        // not amounts added to existing stacks.
        if (wornDef != null) Restock(player, area, wornDef, wornItems, storedMissing, toReturn, trackTopUps: false);

        var equippedMissing = new List<string>();
        // Copies of the topped-up amounts are recorded, so an abort can hand back what was pulled
        // from nearby chests.
        Restock(player, area, target.Def, incoming, equippedMissing, toReturn, trackTopUps: true);

        // The fill above may have changed the hotbar and each clone's stack, so the
        // placement is re-planned before it's used.
        var landed = PlanPlacement(player, target.Def, incoming, wornItems, 0, out var landing, out error);

        // The chest image is changed only in memory here. The target is marked checked out with no
        // items, and the worn set goes back in as stored. Nothing is on disk until the save below
        // succeeds.
        target.CheckedOut = true;
        target.Items = new List<ItemDrop.ItemData>();
        if (wornDef != null) Upsert(loadouts, wornDef, wornItems);

        // When placement fails, Save is never called because of the short-circuit, so the chest
        // keeps its previous state.
        if (!landed || !chest.Save(loadouts))
        {
            // Nothing has been moved yet; undo the item tags so the chest stays the source of truth.
            if (wornDef != null && worn == null) foreach (var i in wornItems) Tags.Clear(i);
            GiveOrDrop(player, toReturn);
            Message(player, landed ? "Couldn't write to the Loadout Chest; nothing was changed." : error);
            return;
        }

        // The worn marker is set right after the save and before any item moves, so player data
        // agrees with the chest even if the moves below throw.
        SetWorn(player, target.Def);
        try
        {
            // The worn set must leave first. The plan counted its cells as free and may have moved
            // other items into them.
            RemoveFromPlayer(player, wornItems);
            player.ClearActionQueue();
            Apply(player, target.Def, landing);
        }
        catch (System.Exception e)
        {
            // The data is saved either way. Put back anything that didn't make it into the
            // inventory.
            GearHeimPlugin.Log.LogError($"Switch failed after saving: {e}");
            // Any incoming item not found in the inventory is handed back or dropped.
            GiveOrDrop(player, incoming.Where(i => !player.GetInventory().m_inventory.Contains(i)).ToList());
        }

        Message(player, $"Switched to '{target.Def.Name}'.");
        // When nothing was stored, wornDef is null and Report prints nothing.
        Report(player, wornDef, storedMissing, "stored");
        Report(player, target.Def, equippedMissing, "equipped");
    }

    // ------------------------------------------------------------------ other actions

    public static void SaveNew(Player player, LoadoutChest chest, string name)
    {
        if (!CanAct(player)) return;
        var worn = GetWorn(player);
        // This is rejected while a saved set is worn, so its tagged items can't be captured into a
        // second loadout.
        if (worn != null) { Message(player, $"You're wearing '{worn.Name}'. Store it or save your changes to it first."); return; }
        name = (name ?? "").Trim();
        if (name.Length == 0) { Message(player, "Give the loadout a name first."); return; }

        chest.WithAccess(() =>
        {
            if (!CanAct(player)) return;
            // Passing null clears every loadout tag, because no saved set is worn here.
            ClearOrphanTags(player, null);
            var items = CurrentGear(player);
            if (items.Count == 0) { Message(player, "Equip some gear or fill your hotbar first."); return; }

            var area = BaseArea.For(player.transform.position);
            var def = NewDef(player, UniqueName(player, area, name));
            Capture(def, items);

            var loadouts = chest.Load();
            Upsert(loadouts, def, items);
            if (!chest.Save(loadouts))
            {
                // The save failed, so the tags Capture just set are removed again.
                foreach (var i in items) Tags.Clear(i);
                Message(player, "Couldn't write to the Loadout Chest; nothing was changed.");
                return;
            }

            RemoveFromPlayer(player, items);
            LoadoutMenu.ClearName();
            Message(player, $"Saved '{def.Name}' ({items.Count} items).");
        });
    }

    public static void StoreWorn(Player player, LoadoutChest chest)
    {
        if (!CanAct(player)) return;
        if (GetWorn(player) == null) { Message(player, "You aren't wearing a saved loadout."); return; }

        chest.WithAccess(() =>
        {
            if (!CanAct(player)) return;
            var worn = GetWorn(player);
            // This is checked again inside the callback, since the worn set may have changed while
            // access was pending.
            if (worn == null) return;
            ClearOrphanTags(player, worn);
            var area = BaseArea.For(player.transform.position);
            var items = player.GetInventory().m_inventory.Where(i => Tags.LoadoutOf(i) == worn.Id).ToList();

            // Top stackable slots up from nearby chests before storing, the same refill a
            // switch does.
            var restocked = new List<string>();
            var restockedItems = new List<ItemDrop.ItemData>();
            // New stacks are added to items but never to the inventory. They go straight into the
            // chest, and RemoveFromPlayer skips them.
            Restock(player, area, worn, items, restocked, restockedItems, trackTopUps: false);

            var loadouts = chest.Load();
            Upsert(loadouts, worn, items);
            if (!chest.Save(loadouts))
            {
                GiveOrDrop(player, restockedItems);
                Message(player, "Couldn't write to the Loadout Chest; nothing was changed.");
                return;
            }

            RemoveFromPlayer(player, items);
            SetWorn(player, null);
            Message(player, $"Stored '{worn.Name}'.");
            Report(player, worn, restocked, "stored");
        });
    }

    public static void UpdateWorn(Player player, LoadoutChest chest)
    {
        if (!CanAct(player)) return;
        if (GetWorn(player) == null) { Message(player, "Equip a loadout first, change your gear, then save the changes here."); return; }

        chest.WithAccess(() =>
        {
            if (!CanAct(player)) return;
            var worn = GetWorn(player);
            if (worn == null) return;

            ClearOrphanTags(player, worn);
            // The saved image is rebuilt from the gear as it is right now.
            var items = CurrentGear(player);

            // Remember the items' tags so they can be put back if the save fails.
            var previous = items.ToDictionary(i => i, i => new Dictionary<string, string>(i.m_customData));

            // Keeping the worn id, name and owner makes Upsert replace the same chest record
            // instead of adding one.
            var def = new LoadoutDef { Id = worn.Id, Name = worn.Name, Owner = worn.Owner };
            Capture(def, items);

            var loadouts = chest.Load();
            Upsert(loadouts, def, items);
            if (!chest.Save(loadouts))
            {
                foreach (var pair in previous) pair.Key.m_customData = pair.Value;
                Message(player, "Couldn't write to the Loadout Chest; nothing was changed.");
                return;
            }

            // Anything still tagged that is no longer part of the gear leaves the loadout.
            foreach (var i in player.GetInventory().m_inventory)
                if (Tags.LoadoutOf(i) == worn.Id && !items.Contains(i)) Tags.Clear(i);
            RemoveFromPlayer(player, items);
            SetWorn(player, null);
            Message(player, $"Updated and stored '{def.Name}' ({items.Count} items).");
        });
    }

    public static void Delete(Player player, LoadoutListing listing)
    {
        if (!CanAct(player)) return;
        // A listing without a chest exists only as the worn set, so there is nothing in storage to
        // take apart.
        if (listing.Chest == null) { ForgetWorn(player, listing.Def); Message(player, $"Deleted '{listing.Def.Name}'."); return; }

        var chest = listing.Chest;
        chest.WithAccess(() =>
        {
            var inv = player.GetInventory();
            var loadouts = chest.Load();
            var stored = loadouts.FirstOrDefault(l => l.Def.Id == listing.Def.Id && l.Def.Owner == player.GetPlayerID());
            if (stored == null) { ForgetWorn(player, listing.Def); return; }

            // One free bag slot is needed per stored item. The hotbar row is never used here.
            var holding = FreeBagSlots(inv, new HashSet<ItemDrop.ItemData>());
            if (holding.Count < stored.Items.Count)
            {
                Message(player, $"Need {stored.Items.Count - holding.Count} more free inventory slots to take '{listing.Def.Name}' apart.");
                return;
            }

            var items = stored.Items;
            loadouts.Remove(stored);
            // The chest is saved before items go into the inventory, so a failed save leaves both
            // sides untouched.
            if (!chest.Save(loadouts)) { Message(player, "Couldn't write to the Loadout Chest; nothing was changed."); return; }

            for (var n = 0; n < items.Count; n++)
            {
                var item = items[n];
                Tags.Clear(item);
                item.m_equipped = false;
                // Indexing is in range because of the slot-count check above.
                item.m_gridPos = holding[n];
                inv.m_inventory.Add(item);
            }
            inv.Changed(false, false);
            ForgetWorn(player, listing.Def);
            Message(player, $"Deleted '{listing.Def.Name}'.");
        });
    }

    /// <summary>A worn set was deleted from the chest under the player; drop its tags and
    /// forget it so nothing still claims it.</summary>
    private static void ForgetWorn(Player player, LoadoutDef def)
    {
        var worn = GetWorn(player);
        if (worn == null || worn.Id != def.Id) return;
        foreach (var i in player.GetInventory().m_inventory)
            if (Tags.LoadoutOf(i) == def.Id) Tags.Clear(i);
        SetWorn(player, null);
    }

    // ------------------------------------------------------------------ capturing the worn set

    private static IEnumerable<ItemDrop.ItemData> EquippedItems(Player p)
    {
        // Null slots are dropped. Distinct removes an item that is referenced from more than one
        // slot field.
        return new[]
        {
            p.m_rightItem, p.m_leftItem, p.m_hiddenRightItem, p.m_hiddenLeftItem,
            p.m_helmetItem, p.m_chestItem, p.m_legItem, p.m_shoulderItem, p.m_utilityItem,
            p.m_trinketItem, p.m_ammoItem
        }.Where(i => i != null).Distinct();
    }

    /// <summary>Everything in the worn set: equipped gear plus the hotbar (the front row the
    /// player equips from by number key). Quick-use items outside the hotbar stay put.</summary>
    private static List<ItemDrop.ItemData> CurrentGear(Player player)
    {
        var list = EquippedItems(player).ToList();
        foreach (var i in player.GetInventory().m_inventory)
            if (i.m_gridPos.y == 0 && !list.Contains(i)) list.Add(i);
        list.RemoveAll(i => i.m_dropPrefab == null); // anything without a prefab can't be restocked or reloaded
        return list;
    }

    /// <summary>Clear loadout tags that no longer belong to any worn set: debris from a crash
    /// mid-switch, or tags dragged in from items the player carries between bases.</summary>
    private static void ClearOrphanTags(Player player, LoadoutDef worn)
    {
        foreach (var i in player.GetInventory().m_inventory)
        {
            var id = Tags.LoadoutOf(i);
            if (id != null && (worn == null || id != worn.Id)) Tags.Clear(i);
        }
    }

    private static LoadoutDef NewDef(Player player, string name)
    {
        return new LoadoutDef { Id = LoadoutDef.NewId(), Name = name, Owner = player.GetPlayerID() };
    }

    /// <summary>Snapshots the live items into <paramref name="def"/>, and tags each one with
    /// its entry so a later save can match them up again.</summary>
    private static void Capture(LoadoutDef def, List<ItemDrop.ItemData> items)
    {
        def.Entries.Clear();
        foreach (var item in items)
        {
            var entry = new LoadoutEntry
            {
                Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "",
                Quality = item.m_quality,
                Variant = item.m_variant,
                Equipped = item.m_equipped || IsHidden(item),
                HotbarX = item.m_gridPos.y == 0 ? item.m_gridPos.x : -1,
                Target = item.m_stack,
                Stackable = item.m_shared.m_maxStackSize > 1
            };
            // The entry index is taken before the add, so it equals the entry's position in
            // Entries.
            Tags.Set(item, def.Id, def.Entries.Count);
            def.Entries.Add(entry);
        }
    }

    /// <summary>The carry slots aren't equipped in the normal sense, but if they're holding
    /// something it is part of the set and has to be put back in that slot.</summary>
    private static bool IsHidden(ItemDrop.ItemData item)
    {
        var p = Player.m_localPlayer;
        // This compares against the local player, not a player passed in.
        return p != null && (item == p.m_hiddenLeftItem || item == p.m_hiddenRightItem);
    }

    /// <summary>Takes items out of the inventory, unequipping first.</summary>
    private static void RemoveFromPlayer(Player player, List<ItemDrop.ItemData> items)
    {
        if (items.Count == 0) return;
        var inv = player.GetInventory();
        foreach (var item in items)
        {
            // Items not in the inventory are skipped, such as fresh restocked stacks that only
            // ever lived in the list.
            if (!inv.m_inventory.Contains(item)) continue;
            if (player.IsItemEquiped(item)) player.UnequipItem(item, false);
            // Hidden carry slots are reset so nothing still points at an item that has left the
            // inventory.
            if (item == player.m_hiddenLeftItem) player.m_hiddenLeftItem = null;
            if (item == player.m_hiddenRightItem) player.m_hiddenRightItem = null;
            item.m_equipped = false;
            inv.m_inventory.Remove(item);
        }
        // Changed is raised once after all removals, not per item.
        inv.Changed(false, false);
    }

    /// <summary>Puts a loadout in the chest image as stored, replacing whatever was there under
    /// that id.</summary>
    private static void Upsert(List<StoredLoadout> loadouts, LoadoutDef def, List<ItemDrop.ItemData> items)
    {
        var existing = loadouts.FirstOrDefault(l => l.Def.Id == def.Id);
        if (existing == null) loadouts.Add(existing = new StoredLoadout());
        existing.Def = def;
        existing.Items = items;
        // Upsert always leaves the record stored, even if it was checked out before.
        existing.CheckedOut = false;
    }

    /// <summary>Appends a number when the name is already taken here.</summary>
    private static string UniqueName(Player player, BaseArea area, string name)
    {
        var taken = new HashSet<string>(List(player, area).Select(l => l.Def.Name),
            System.StringComparer.CurrentCultureIgnoreCase);
        if (!taken.Contains(name)) return name;
        // If "Last worn" is taken, this tries "Last worn 2", then "Last worn 3", and so on. A
        // case-only match counts as taken. The loop ends because the taken set is finite.
        for (var n = 2; ; n++) if (!taken.Contains($"{name} {n}")) return $"{name} {n}";
    }

    /// <summary>Last resort when something won't fit anywhere: back to the player if there's
    /// room, otherwise on the ground next to them.</summary>
    private static void GiveOrDrop(Player player, List<ItemDrop.ItemData> items)
    {
        foreach (var item in items)
        {
            // Tags are cleared so a returned item no longer belongs to any set.
            Tags.Clear(item);
            // What doesn't fit is dropped one unit above the player's position.
            if (!player.GetInventory().AddItem(item))
                ItemDrop.DropItem(item, item.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
        }
    }

    // ------------------------------------------------------------------ restocking from chests

    private sealed class Placement
    {
        /// <summary>Shifts within the existing inventory, applied before incoming items move in.</summary>
        public readonly List<(ItemDrop.ItemData item, Vector2i pos)> Moves = new List<(ItemDrop.ItemData, Vector2i)>();
        /// <summary>Items taken from storage, placed into the space the moves opened up.</summary>
        public readonly List<(ItemDrop.ItemData item, Vector2i pos)> Incoming = new List<(ItemDrop.ItemData, Vector2i)>();
    }

    /// <summary>How many stackable slots the set needs that the live gear can't fill.
    /// Skipped when the feature is off so the normal bag-space check is unchanged.</summary>
    private static int MissingStackEntries(LoadoutDef def, List<ItemDrop.ItemData> items)
    {
        // When refilling is off, no extra room is reserved.
        if (!GearHeimPlugin.RefillFromChests.Value) return 0;
        var present = new HashSet<int>(items.Select(Tags.EntryOf));
        // This counts stackable entries with no live item. For example, three stackable entries
        // with one present gives 2.
        return def.Entries.Where((e, i) => e.Stackable && !present.Contains(i)).Count();
    }

    /// <summary>Tops every stackable slot up to its saved stack size, pulling from the chests in
    /// range. Anything still short, or a non-stackable item that is gone, is listed in
    /// <paramref name="missing"/>. New stacks, and with <paramref name="trackTopUps"/> copies of
    /// the amounts topped up, go in <paramref name="created"/>.</summary>
    private static void Restock(Player player, BaseArea area, LoadoutDef def, List<ItemDrop.ItemData> items,
        List<string> missing, List<ItemDrop.ItemData> created, bool trackTopUps)
    {
        for (var index = 0; index < def.Entries.Count; index++)
        {
            var entry = def.Entries[index];
            var own = items.Where(i => Tags.EntryOf(i) == index).ToList();

            // Non-stackable entries are never refilled. They are only reported if none of them is
            // present.
            if (!entry.Stackable) { if (own.Count == 0) missing.Add(DisplayName(entry.Prefab)); continue; }

            // For example, a target of 50 with stacks of 20 and 10 present needs 20 more.
            var need = entry.Target - own.Sum(i => i.m_stack);
            if (need <= 0) continue;

            if (GearHeimPlugin.RefillFromChests.Value)
            {
                // -1 is passed when there is no existing stack whose world level needs matching.
                var want = own.Count > 0 ? own[0].m_worldLevel : -1; // match the world level of the stack being topped up
                var taken = ChestSupply.Take(player, area, entry, want, need, out var supply);
                if (taken > 0)
                {
                    // Only the first stack is topped up. Any others stay at their size.
                    if (own.Count > 0) { own[0].m_stack += taken; if (trackTopUps) { var t = own[0].Clone(); t.m_stack = taken; created.Add(t); } }
                    else
                    {
                        var fresh = supply.Clone();
                        fresh.m_stack = taken;
                        fresh.m_equipped = false;
                        // The new stack gets the entry's index, so placement and later saves can
                        // match it.
                        Tags.Set(fresh, def.Id, index);
                        items.Add(fresh);
                        created.Add(fresh);
                    }
                    need -= taken;
                }
            }
            // Whatever is still short after refilling is reported with its count.
            if (need > 0) missing.Add($"{need} {DisplayName(entry.Prefab)}");
        }
    }

    /// <summary>Localized name of an item prefab, or the prefab name if it can't be found.</summary>
    private static string DisplayName(string prefab)
    {
        // If ObjectDB or the prefab is missing, the raw prefab name is returned.
        var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
    }

    private static void Report(Player player, LoadoutDef def, List<string> missing, string verb)
    {
        // A null def or an empty list prints nothing, which covers a switch with no worn set.
        if (def == null || missing.Count == 0) return;
        player.Message(MessageHud.MessageType.TopLeft,
            $"'{def.Name}' {verb} incomplete. Missing: {string.Join(", ", missing)}");
    }

    /// <summary>Decides where everything goes before anything moves, so a switch either
    /// completes or changes nothing. <paramref name="outgoing"/> are leaving the inventory
    /// in the same move, which is what lets the two sets trade specific slots.</summary>
    private static bool PlanPlacement(Player player, LoadoutDef def, List<ItemDrop.ItemData> incoming,
        List<ItemDrop.ItemData> outgoing, int extraStacks, out Placement plan, out string why)
    {
        plan = new Placement();
        why = null;
        var inv = player.GetInventory();

        var leaving = new HashSet<ItemDrop.ItemData>(outgoing);
        // These are the items still in the inventory once the outgoing set has left.
        var after = inv.m_inventory.Where(i => !leaving.Contains(i)).ToList();

        // Which saved hotbar slot each incoming item wants; a slot can only be claimed once.
        var hotbarClaims = new Dictionary<int, ItemDrop.ItemData>();
        var bagOnly = new List<ItemDrop.ItemData>();
        foreach (var item in incoming)
        {
            var entry = Tags.EntryOf(item);
            var want = entry >= 0 && entry < def.Entries.Count ? def.Entries[entry].HotbarX : -1;
            // The first item to claim a slot wins. Out-of-range and repeated claims fall back to
            // the bag.
            if (want >= 0 && want < inv.GetWidth() && !hotbarClaims.ContainsKey(want)) hotbarClaims[want] = item;
            else bagOnly.Add(item);
        }

        // Hotbar items already sitting in a wanted slot are moved out to make room for the
        // incoming one: they take the first free bag slots.
        var evicted = after.Where(i => i.m_gridPos.y == 0 && hotbarClaims.ContainsKey(i.m_gridPos.x)).ToList();

        // Cells held by leaving items count as free, since those items are removed before Apply.
        var free = FreeBagSlots(inv, leaving);
        // For example, 2 bag-only items, 1 evicted item and 1 missing stack need 4 free slots.
        var needed = bagOnly.Count + evicted.Count + extraStacks;
        if (free.Count < needed) { why = $"Not enough inventory space: free up {needed - free.Count} more slot(s)."; return false; }

        var n = 0;
        // Evicted items take the first free slots, and bag-only items continue from the same
        // counter, so no slot is handed out twice.
        foreach (var item in evicted) plan.Moves.Add((item, free[n++]));

        foreach (var claim in hotbarClaims)
            plan.Incoming.Add((claim.Value, new Vector2i(claim.Key, 0)));
        foreach (var item in bagOnly) plan.Incoming.Add((item, free[n++]));
        return true;
    }

    /// <summary>Empty grid cells below the hotbar row, top row to bottom, left to right.</summary>
    private static List<Vector2i> FreeBagSlots(Inventory inventory, HashSet<ItemDrop.ItemData> leaving)
    {
        var taken = new HashSet<Vector2i>(inventory.m_inventory.Where(i => !leaving.Contains(i)).Select(i => i.m_gridPos));
        var free = new List<Vector2i>();
        for (var y = 1; y < inventory.GetHeight(); y++)
            for (var x = 0; x < inventory.GetWidth(); x++)
                if (!taken.Contains(new Vector2i(x, y))) free.Add(new Vector2i(x, y));
        return free;
    }

    private static void Apply(Player player, LoadoutDef def, Placement plan)
    {
        var inv = player.GetInventory();
        // Evictions are applied first so the wanted hotbar cells are empty before incoming items
        // land there.
        foreach (var (item, pos) in plan.Moves) item.m_gridPos = pos;

        foreach (var (item, pos) in plan.Incoming)
        {
            item.m_equipped = false;
            item.m_gridPos = pos;
            inv.m_inventory.Add(item);
        }
        inv.Changed(false, false);

        // Equip last, once every item is actually in the inventory.
        foreach (var (item, _) in plan.Incoming)
        {
            var entry = Tags.EntryOf(item);
            if (entry >= 0 && entry < def.Entries.Count && def.Entries[entry].Equipped)
                player.EquipItem(item, true);
        }
    }

    private static bool CanAct(Player player)
    {
        // These cases fail silently, with no message.
        if (player == null || player.IsDead() || player.IsTeleporting()) return false;
        if (player.InAttack() || player.InDodge()) { Message(player, "Can't change loadouts while fighting."); return false; }
        if (player.IsSwimming()) { Message(player, "Can't change loadouts while swimming."); return false; }
        // An item held on the cursor is not in the slot the plan would assume.
        if (InventoryGui.instance != null && InventoryGui.instance.m_dragItem != null)
        {
            Message(player, "Put down the item you're holding first.");
            return false;
        }
        return true;
    }

    private static bool RequireArea(Player player, BaseArea area)
    {
        if (area.IsValid) return true;
        Message(player, "You need to be in your base (near a workbench) to change loadouts.");
        return false;
    }

    internal static void Message(Player player, string text)
    {
        // A null player is ignored.
        if (player != null) player.Message(MessageHud.MessageType.Center, text);
    }
}
