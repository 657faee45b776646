/*
 * Drives the example Host through the same text commands the console program reads, and checks
 * both the printed text and the state left behind in the chest's ZDO, the player's inventory and
 * nearby chests. Session adds extension helpers that chain commands, reach the nearest chest's
 * ZDO, place extra chests and wards, and start a Host under a temporary config file. Each test
 * builds its own Host. Plugin settings, Harmony patches and the game singletons are static, so the
 * assembly attribute makes the tests run one at a time.
 */
using System.IO;
using System.Linq;
using GearHeim.Example;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GearHeim.Tests
{
    internal static class Session
    {
        // Runs the commands in a row and returns all they showed.
        public static string Run(this Host host, params string[] commands) => string.Concat(commands.Select(host.Run));

        /// <summary>
        /// The Loadout Chest keeps its state in this ZDO under keys such as GearHeim.Loadouts,
        /// GearHeim.LockHolder and GearHeim.LockTime, which later tests read and overwrite
        /// directly.
        /// </summary>
        public static ZDO ChestZdo(this Host host) => host.NearestChest().GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Places an ordinary piece_chest holding one item; the restock tests use these chests as
        /// refill sources.
        /// </summary>
        public static Container ChestWith(this Host host, float x, float z, ItemDrop.ItemData item)
        {
            var chest = host.Place(ZNetScene.instance.GetPrefab("piece_chest"), x, z).GetComponent<Container>();
            chest.GetInventory().AddItem(item);
            return chest;
        }

        /// <summary>
        /// Items are matched by drop prefab name, for example CookedMeat, not by display name, and
        /// their stack sizes are summed.
        /// </summary>
        public static int Count(this Container chest, string prefab) =>
            chest.GetInventory().m_inventory.Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>
        /// The Host picks up this config file while it is constructed. The finally block deletes
        /// the file even if construction throws, so every later Host starts from default settings.
        /// </summary>
        public static Host WithSettings(string settings)
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/syvatra.GearHeim.cfg", settings);
            try { return new Host(); }
            finally { File.Delete("BepInEx/config/syvatra.GearHeim.cfg"); }
        }

        /// <summary>
        /// The tests pass a creator id of 99, which is not the player, so the ward belongs to
        /// someone else.
        /// </summary>
        public static PrivateArea Ward(float x, float z, long creator)
        {
            var ward = new UnityEngine.GameObject("guard_stone").AddComponent<PrivateArea>();
            ward.transform.position = new UnityEngine.Vector3(x, 0, z);
            ward.m_creator = creator;
            return ward;
        }
    }

    public class LoadTests
    {
        [Fact]
        public void Load_binds_settings_patches_and_registers_the_chest()
        {
            // The plugin's load message goes to standard output, so output is captured here and
            // restored in finally.
            var log = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(log);
            try { Session.WithSettings("[General]\nRange = 30\n"); }
            finally { System.Console.SetOut(console); }

            // Only Range was written to the file. The other settings are expected at their
            // defaults: Workbench mode, refill on, menu key L, and quick keys LeftAlt with Alpha1
            // to Alpha5.
            Assert.Contains("GearHeim 1.0.0 loaded", log.ToString());
            Assert.Equal(RangeMode.Workbench, GearHeimPlugin.Mode.Value);
            Assert.Equal(30f, GearHeimPlugin.Range.Value);
            Assert.True(GearHeimPlugin.RefillFromChests.Value);
            Assert.Equal("L", GearHeimPlugin.MenuKey.Value.ToString());
            Assert.Equal(Enumerable.Range(1, 5).Select(n => $"Alpha{n} + LeftAlt"), GearHeimPlugin.QuickKeys.Select(k => k.Value.ToString()));
            Assert.True(Harmony.HasAnyPatches(GearHeimPlugin.Guid));

            var piece = PieceManager.Instance.GetPiece(GearHeimPlugin.ChestPrefab);
            Assert.Equal(("Hammer", "Furniture", "Loadout Chest"), (piece.PieceTable, piece.Category, piece.Piece.m_name));
            Assert.Equal(new[] { "FineWood 10", "Bronze 2" }, piece.Piece.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}"));
            // The registered prefab carries a LoadoutChest and no Container, so it cannot be
            // opened as an ordinary storage box.
            Assert.Null(piece.PiecePrefab.GetComponent<Container>());
            Assert.NotNull(piece.PiecePrefab.GetComponent<LoadoutChest>());
        }
    }

    public class ChestInWorldTests
    {
        [Fact]
        public void Hover_counts_loadouts_and_use_opens_the_menu()
        {
            var host = new Host();
            // A fresh Host already has a Loadout Chest within reach; hovering over it counts zero
            // loadouts and names E as the use key.
            Assert.Contains("Loadout Chest ( 0 loadouts )\n[<color=yellow><b>E</b></color>] Manage loadouts", host.Run("look"));
            Assert.Contains("| Loadouts", host.Run("use"));
            host.Run("type Melee", "click Save gear as new");
            // After one save the count reads 1 and the noun turns singular.
            Assert.Contains("( 1 loadout )", host.Run("look"));
        }

        [Fact]
        public void Unreadable_data_and_foreign_wards_are_shown()
        {
            var host = new Host();
            // The package holds only the int 2, read as a data version the reader does not accept,
            // so the hover reports the data as unreadable.
            var other = new ZPackage();
            other.Write(2);
            host.ChestZdo().Set("GearHeim.Loadouts", other.GetArray());
            Assert.Contains("( data unreadable )", host.Run("look"));

            // The ward sits 3 units away and covers the chest. Hover then reports no access, and
            // use does not open the menu.
            Session.Ward(3, 0, creator: 99);
            Assert.StartsWith("Loadout Chest\nYou don't have access to this.", host.Run("look"));
            Assert.DoesNotContain("| Loadouts", host.Run("use"));
        }
    }

    public class MenuTests
    {
        [Fact]
        public void Menu_opens_in_a_base_and_closes_by_key_escape_or_button()
        {
            var host = new Host();
            // L toggles the menu: the first press draws it, and the second closes it with no
            // output. Escape and the Close button also close it silently.
            Assert.Contains("| Not wearing a saved loadout", host.Run("press L"));
            Assert.Equal("", host.Run("press L"));
            host.Run("press L");
            Assert.Equal("", host.Run("press Escape"));
            host.Run("press L");
            Assert.Equal("", host.Run("click Close"));
        }

        [Fact]
        public void Menu_says_why_it_cannot_open()
        {
            var host = new Host();
            // Outside the base the menu refuses to open. Back in the base, breaking the chest
            // gives a different refusal.
            Assert.Equal("You need to be in your base (near a workbench) to change loadouts.\n", host.Run("walk 100 100", "press L"));
            host.Run("walk 1 0", "break");
            Assert.Equal("No Loadout Chest in this base.\n", host.Run("press L"));
        }

        [Fact]
        public void Menu_lists_sets_by_name_with_state_and_quick_key()
        {
            var host = new Host();
            // Saves ten sets in reverse order, Set 10 down to Set 01, to show that the menu sorts
            // by name rather than by storage order.
            host.NearestChest().Save(Enumerable.Range(1, 10).Reverse().Select(n => new StoredLoadout
            {
                Def = new LoadoutDef { Id = "set" + n, Name = $"Set {n:00}", Owner = Host.PlayerId }
            }).ToList());
            var menu = host.Run("press L");
            // Only the first five listed sets get quick keys, so Set 06 shows none. The menu lists
            // eight sets and folds the other 10 - 8 = 2 into the "+2 more" line.
            Assert.Contains("| Set 01  <color=#a0a0a0>(0 items, Alpha1 + LeftAlt)</color>\n  | [Equip]\n  | [Delete]\n  | Set 02", menu);
            Assert.Contains("| Set 06  <color=#a0a0a0>(0 items)</color>", menu);
            Assert.DoesNotContain("Set 09", menu);
            Assert.Contains("| +2 more (use the hotkeys or delete some)", menu);
        }

        [Fact]
        public void Menu_shows_the_worn_set_and_one_checked_out_elsewhere()
        {
            var host = new Host();
            var menu = host.Run("press L", "type Melee", "click Save gear as new", "click Equip");
            Assert.Contains("| Wearing: Melee", menu);
            Assert.Contains("| Melee  <color=#a0a0a0>(worn, Alpha1 + LeftAlt)</color>", menu);
            // Clearing the player's GearHeim.Worn entry makes the player forget wearing the set
            // while the chest still has it checked out, so the set shows as elsewhere. Pressing L
            // twice closes and reopens the menu to redraw it.
            host.Player.m_customData.Remove("GearHeim.Worn");
            Assert.Contains("| Melee  <color=#a0a0a0>(elsewhere, Alpha1 + LeftAlt)</color>", host.Run("press L", "press L"));
        }

        [Fact]
        public void Open_menu_blocks_hotbar_and_quick_keys()
        {
            var host = new Host();
            host.Run("press L");
            // With the menu open, the quick key does nothing. Plain Alpha1 also leaves the sword
            // equipped, unlike the closed-menu case further down.
            Assert.DoesNotContain("No loadout #1", host.Run("press LeftAlt+Alpha1"));
            Assert.Contains("(0,0) Bronze sword x1 [equipped]", host.Run("press Alpha1", "inv"));
        }
    }

    public class LoadoutActionTests
    {
        /// <summary>
        /// Saves the starting gear as Melee and captures the inventory listing that follows.
        /// </summary>
        private static Host SavedMelee(out string shown)
        {
            var host = new Host();
            shown = host.Run("press L", "type Melee", "click Save gear as new", "inv");
            return host;
        }

        [Fact]
        public void Save_gear_as_new_stores_equipped_gear_and_hotbar()
        {
            var host = SavedMelee(out var shown);
            // Five items go into the set and leave the player's inventory, so the sword no longer
            // appears.
            Assert.Contains("Saved 'Melee' (5 items).", shown);
            Assert.DoesNotContain("Bronze sword", shown);
            // The name field is empty after a save. Splitting on the menu's "  |" prefix keeps
            // only the message printed before the redraw.
            Assert.Equal("Give the loadout a name first.\n", host.Run("click Save gear as new").Split("  |")[0]);
            // Saving under a name that already exists gives "Melee 2", which here holds only the
            // equipped bow.
            Assert.Contains("Saved 'Melee 2' (1 items).", host.Run("equip Crude bow", "type Melee", "click Save gear as new"));
            // While a saved set is worn, saving a new one is refused.
            Assert.Contains("You're wearing 'Melee'. Store it or save your changes to it first.", host.Run("click Equip", "type X", "click Save gear as new"));
        }

        [Fact]
        public void Switch_brings_the_set_back_and_keeps_unsaved_gear_as_last_worn()
        {
            var host = SavedMelee(out _);
            // The unsaved bow is packed into a "Last worn" set and Melee returns to its original
            // cells.
            var shown = host.Run("equip Crude bow", "click Equip", "inv");
            Assert.Contains("Switched to 'Melee'.", shown);
            Assert.Contains("(0,0) Bronze sword x1 [equipped]\n(1,0) Wood shield x1 [equipped]\n(3,0) Flint arrow x20\n(4,0) Cooked meat x5\n", shown);
            Assert.Contains("Leather helmet x1 [equipped]", shown);
            // "Last worn" sorts before "Melee" by name, so it takes the first quick key, Alpha1.
            Assert.Contains("| Last worn  <color=#a0a0a0>(1 items, Alpha1 + LeftAlt)</color>", shown);
            Assert.DoesNotContain("Crude bow", host.Run("inv"));

            shown = host.Run("press Escape", "press LeftAlt+Alpha1", "inv");
            // The quick key therefore switches back to Last worn and puts the bow back on.
            Assert.Contains("Switched to 'Last worn'.\n(0,1) Crude bow x1 [equipped]\n(2,1) Antler pickaxe x1\n", shown);
        }

        [Fact]
        public void Switch_refusals_change_nothing()
        {
            var host = SavedMelee(out _);
            host.Run("press Escape");
            // Only one set exists, so quick key 2 finds nothing.
            Assert.Equal("No loadout #2 here.\n", host.Run("press LeftAlt+Alpha2"));
            // Each blocking state is turned on, the quick key is refused with its message, and the
            // state is turned off again before the next case.
            foreach (var (set, message) in new (System.Action<bool>, string)[]
            {
                (on => host.Player.m_inAttack = on, "Can't change loadouts while fighting."),
                (on => host.Player.m_swimming = on, "Can't change loadouts while swimming."),
                (on => InventoryGui.instance.m_dragItem = on ? host.Item("Bow") : null, "Put down the item you're holding first."),
            })
            {
                set(true);
                Assert.Equal(message + "\n", host.Run("press LeftAlt+Alpha1"));
                set(false);
            }

            // Thirty pickaxes fill the inventory. The refusal asks for room, and the count stays
            // at 32, so nothing moved and the set still holds its 5 items.
            for (var n = 0; n < 30; n++) host.Player.GetInventory().AddItem(host.Item("PickaxeAntler"));
            Assert.Equal("Not enough inventory space: free up 1 more slot(s).\n", host.Run("press LeftAlt+Alpha1"));
            Assert.Equal(32, host.Player.GetInventory().m_inventory.Count);
            Assert.Contains("(5 items, Alpha1 + LeftAlt)", host.Run("press L"));

            host.Run("press Escape");
            host.Player.GetInventory().m_inventory.RemoveAll(i => i.m_dropPrefab.name == "PickaxeAntler");
            Assert.Equal("Switched to 'Melee'.\n", host.Run("press LeftAlt+Alpha1"));
            // A second press on the same key is reported as a no-op.
            Assert.Equal("You're already wearing 'Melee'.\n", host.Run("press LeftAlt+Alpha1"));
        }

        [Fact]
        public void Store_it_and_save_changes_put_the_worn_set_away()
        {
            var host = SavedMelee(out _);
            Assert.Contains("Stored 'Melee'.", host.Run("click Equip", "click Store it"));
            // Store it puts the worn set back in the chest with all 5 items.
            Assert.Contains("| Melee  <color=#a0a0a0>(5 items", host.Run("press L", "press L"));

            // Equipping the helmet again takes it off. Save changes then stores only the 4 items
            // still worn and leaves the helmet in the inventory.
            var shown = host.Run("click Equip", "equip Leather helmet", "click Save changes", "inv");
            Assert.Contains("Updated and stored 'Melee' (4 items).", shown);
            Assert.Contains("(0,1) Leather helmet x1\n", shown);
            // Nothing the player keeps is left with loadout tags in its custom data.
            Assert.All(host.Player.GetInventory().m_inventory, i => Assert.Empty(i.m_customData));
        }

        [Fact]
        public void Delete_asks_first_and_hands_the_items_back_untagged()
        {
            var host = SavedMelee(out _);
            Assert.Contains("| [Sure?]", host.Run("click Delete"));
            // With 28 pickaxes there is no room to unpack the set's 5 items, so deletion is
            // refused and asks for 3 more slots.
            for (var n = 0; n < 28; n++) host.Player.GetInventory().AddItem(host.Item("PickaxeAntler"));
            Assert.Contains("Need 3 more free inventory slots to take 'Melee' apart.", host.Run("click Sure?", "click Delete", "click Sure?"));

            host.Player.GetInventory().m_inventory.RemoveAll(i => i.m_dropPrefab.name == "PickaxeAntler");
            Assert.Contains("Deleted 'Melee'.", host.Run("click Delete", "click Sure?"));
            // Deleting hands the items back with empty custom data, placed below the first row.
            Assert.Equal(6, host.Player.GetInventory().m_inventory.Count(i => i.m_customData.Count == 0 && i.m_gridPos.y > 0));

            // A worn set whose chest is gone is only forgotten.
            host.Run("type Bow", "equip Crude bow", "click Save gear as new", "click Equip", "break", "build 5 0", "press L");
            // The chest holding the worn Bow set was broken, so deleting only drops the record,
            // and the menu then shows no worn set.
            Assert.Contains("Deleted 'Bow'.", host.Run("click Delete", "click Sure?"));
            Assert.Contains("| Not wearing a saved loadout", host.Run("press L", "press L"));
        }

        [Fact]
        public void Quick_key_does_not_also_use_the_hotbar_item()
        {
            var host = new Host();
            // Without a loadout, the quick key only reports it and must not also use hotbar slot
            // 1. A plain Alpha1 then does unequip the sword.
            Assert.Equal("No loadout #1 here.\n", host.Run("press LeftAlt+Alpha1"));
            Assert.Contains("(0,0) Bronze sword x1 [equipped]", host.Run("inv"));
            Assert.Contains("(0,0) Bronze sword x1\n", host.Run("press Alpha1", "inv"));
        }
    }

    public class RestockTests
    {
        [Fact]
        public void Store_and_switch_top_stacks_up_from_chests_and_report_what_is_missing()
        {
            var host = new Host();
            // Alpha5 eats one of the 5 cooked meats. Storing then tops the stack up from the
            // chest, whose 10 become 9.
            host.Run("press L", "type Melee", "click Save gear as new", "click Equip", "press Escape", "press Alpha5");
            Assert.Contains("Stored 'Melee'.", host.Run("press L", "click Store it"));
            Assert.Equal(9, host.Chest.Count("CookedMeat"));

            host.Chest.GetInventory().m_inventory.Clear();
            // The chest is emptied, and two meats are eaten from the 5, leaving 3. Storing reports
            // the 2 missing.
            var shown = host.Run("click Equip", "press Escape", "press Alpha5", "press Alpha5", "press L", "click Store it");
            Assert.Contains("(top left) 'Melee' stored incomplete. Missing: 2 Cooked meat", shown);

            host.Chest.GetInventory().AddItem(host.Item("CookedMeat", 10));
            // The switch tops the set's 3 meats back up to 5 from a chest of 10, leaving 8.
            Assert.Contains("(4,0) Cooked meat x5", host.Run("click Equip", "inv"));
            Assert.Equal(8, host.Chest.Count("CookedMeat"));
        }

        [Fact]
        public void Only_usable_chests_with_matching_untagged_items_are_drawn_from_nearest_first()
        {
            var host = new Host();
            // Two meats are eaten, so storing needs 2 from chests.
            host.Run("press L", "type Melee", "click Save gear as new", "click Equip", "press Escape", "press Alpha5", "press Alpha5");
            host.Chest.GetInventory().m_inventory.Clear();
            var far = host.ChestWith(-10, -10, host.Item("CookedMeat", 5));
            var near = host.ChestWith(2, 2, host.Item("CookedMeat", 1));
            var skipped = new System.Collections.Generic.List<Container>();
            // Ten chests of 5 meat each stand in a row at z = 8; each one is made unusable in a
            // different way just below.
            for (var n = 0; n < 10; n++) skipped.Add(host.ChestWith(-12 + 2 * n, 8, host.Item("CookedMeat", 5)));
            skipped[0].gameObject.AddComponent<TombStone>();
            skipped[1].transform.SetParent(new UnityEngine.GameObject("ship").AddComponent<Ship>().transform);
            skipped[2].transform.SetParent(new UnityEngine.GameObject("cart").AddComponent<Vagon>().transform);
            skipped[3].m_rootObjectOverride = skipped[3].m_nview;
            skipped[4].m_privacy = Container.PrivacySetting.Private;
            skipped[4].GetComponent<Piece>().m_creator = 99;
            skipped[5].m_inUse = true;
            skipped[6].m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
            skipped[7].m_checkGuardStone = true;
            Session.Ward(-12 + 2 * 7, 8, creator: 99).m_radius = 0.5f;
            skipped[8].GetInventory().m_inventory[0].m_quality = 2;
            skipped[9].GetInventory().m_inventory[0].m_worldLevel = 3;
            // This chest is the closest, at distance 1, but its meat carries a loadout tag, so it
            // must be passed over.
            Tags.Set(host.ChestWith(0, 1, host.Item("CookedMeat", 5)).GetInventory().m_inventory[0], "other", 0);

            Assert.Contains("Stored 'Melee'.", host.Run("press L", "click Store it"));
            // The nearest usable chest gives its single meat first and the far chest gives the
            // second, so far drops from 5 to 4.
            Assert.Equal((0, 4), (near.Count("CookedMeat"), far.Count("CookedMeat")));
            Assert.All(skipped, c => Assert.Equal(5, c.Count("CookedMeat")));
        }

        [Fact]
        public void Refill_off_takes_nothing()
        {
            var host = Session.WithSettings("[General]\nRefillFromChests = false\n");
            host.Run("press L", "type Melee", "click Save gear as new", "click Equip", "press Escape", "press Alpha5");
            // With refill off, one meat is reported missing and the chest keeps all 10.
            Assert.Contains("Missing: 1 Cooked meat", host.Run("press L", "click Store it"));
            Assert.Equal(10, host.Chest.Count("CookedMeat"));
        }
    }

    public class AreaTests
    {
        [Fact]
        public void Workbench_mode_joins_overlapping_workbenches_into_one_base()
        {
            var host = new Host();
            // Extra workbenches at x = 35 and x = 70 chain the base outward from the origin.
            foreach (var x in new[] { 35, 70 })
            {
                var bench = new UnityEngine.GameObject("piece_workbench").AddComponent<CraftingStation>();
                bench.m_name = "$piece_workbench";
                bench.transform.position = new UnityEngine.Vector3(x, 0, 0);
            }
            // At x = 85 the player is near the x = 70 bench, so the chest near the origin still
            // counts. At x = 95 the player is out of the base.
            Assert.Contains("| Loadouts", host.Run("walk 85 0", "press L"));
            Assert.Equal("You need to be in your base (near a workbench) to change loadouts.\n", host.Run("press L", "walk 95 0", "press L"));
            // After the chest is broken, a new one at (0, 30) is expected to lie outside the
            // joined area. The text after "gone.\n" holds the menu's answer.
            Assert.Equal("No Loadout Chest in this base.\n", host.Run("walk 85 0", "break", "build 0 30", "press L").Split("gone.\n")[1]);
        }

        [Fact]
        public void Distance_mode_counts_chests_within_range_anywhere()
        {
            var host = Session.WithSettings("[General]\nRangeMode = Distance\nRange = 10\n");
            // In distance mode only the range of 10 matters: the chest counts from (12, 0) but not
            // from (14, 0). A chest built far from any workbench works too.
            Assert.Contains("| Loadouts", host.Run("walk 12 0", "press L"));
            Assert.Equal("No Loadout Chest in this base.\n", host.Run("press L", "walk 14 0", "press L"));
            Assert.Equal("No Loadout Chest in this base.\n", host.Run("walk 500 500", "press L"));
            Assert.Contains("| Loadouts", host.Run("build 505 500", "press L"));
        }
    }

    public class ChestAccessTests
    {
        [Fact]
        public void Actions_run_under_the_lock_and_free_it()
        {
            var host = new Host();
            host.Run("press L", "type Melee", "click Save gear as new");
            // After an action the lock holder is cleared to 0, the ZDO stays owned by this
            // session, and a nonzero LockTime is left behind.
            Assert.Equal((0L, Host.SessionId), (host.ChestZdo().GetLong("GearHeim.LockHolder"), host.ChestZdo().GetOwner()));
            Assert.NotEqual(0L, host.ChestZdo().GetLong("GearHeim.LockTime"));
        }

        [Fact]
        public void A_fresh_lock_of_another_peer_refuses_and_a_stale_one_is_taken_over()
        {
            var host = new Host();
            // A lock by peer 555 that is 14 seconds old refuses the action, while one 16 seconds
            // old counts as stale and is taken over.
            host.ChestZdo().Set("GearHeim.LockHolder", 555L);
            host.ChestZdo().Set("GearHeim.LockTime", ZNet.instance.GetTime().AddSeconds(-14).Ticks);
            Assert.Contains("Someone else is using that Loadout Chest.", host.Run("press L", "type Melee", "click Save gear as new"));
            host.ChestZdo().Set("GearHeim.LockTime", ZNet.instance.GetTime().AddSeconds(-16).Ticks);
            Assert.Contains("Saved 'Melee' (5 items).", host.Run("click Save gear as new"));
        }

        [Fact]
        public void An_owner_that_does_not_answer_times_out()
        {
            var host = new Host();
            // The ZDO owner 555 is not this peer, and the stub only delivers RPCs to this peer, so
            // the request never gets an answer.
            host.ChestZdo().SetOwner(555);
            Assert.Equal("", host.Run("press L", "type Melee", "click Save gear as new").Split("  |")[0]);
            Assert.StartsWith("Still waiting on the Loadout Chest...\n", host.Run("click Save gear as new"));
            // After 99 frames, inv still shows no timeout. The next command, a press of None,
            // reports it.
            for (var n = 0; n < 99; n++) UnityEngine.Frame.Run();
            Assert.DoesNotContain("didn't respond", host.Run("inv"));
            Assert.StartsWith("The Loadout Chest didn't respond. Try again.\n", host.Run("press None"));
        }
    }

    public class StorageTests
    {
        [Fact]
        public void Loadouts_come_back_from_the_chest_with_items_and_tags()
        {
            var host = new Host();
            host.Run("press L", "type Melee", "click Save gear as new");
            // Read parses the chest's byte array back into loadouts.
            var melee = Assert.Single(LoadoutStorage.Read(host.ChestZdo().GetByteArray("GearHeim.Loadouts")));
            Assert.Equal(("Melee", Host.PlayerId, false), (melee.Def.Name, melee.Def.Owner, melee.CheckedOut));
            // Each entry is the prefab name, stack, and entry index 0 to 4 in saved order.
            Assert.Equal(new[] { "SwordBronze 1 0", "ShieldWood 1 1", "HelmetLeather 1 2", "ArrowFlint 20 3", "CookedMeat 5 4" },
                melee.Items.Select(i => $"{i.m_dropPrefab.name} {i.m_stack} {Tags.EntryOf(i)}"));
            Assert.All(melee.Items, i => Assert.Equal(melee.Def.Id, Tags.LoadoutOf(i)));
            // Reading without items still reports the item count.
            Assert.Equal(5, LoadoutStorage.Read(host.ChestZdo().GetByteArray("GearHeim.Loadouts"), withItems: false)[0].ItemCount);

            host.Run("click Equip");
            // Once equipped, the set is marked checked out and holds no items.
            melee = host.NearestChest().Load()[0];
            Assert.Equal((true, 0), (melee.CheckedOut, melee.Items.Count));
        }

        [Fact]
        public void Data_of_another_version_is_left_untouched_and_counts_as_stored()
        {
            var host = new Host();
            // The first four bytes are the int 2 in little-endian order, followed by two more
            // bytes. The save is refused, hover shows unreadable data, removal is refused, the
            // bytes stay unchanged, and the player keeps the gear.
            var data = new byte[] { 2, 0, 0, 0, 7, 7 };
            host.ChestZdo().Set("GearHeim.Loadouts", data);
            var shown = host.Run("press L", "type Melee", "click Save gear as new", "look", "remove");
            Assert.Contains("Couldn't write to the Loadout Chest; nothing was changed.", shown);
            Assert.Contains("( data unreadable )", shown);
            Assert.Contains("The Loadout Chest can't be removed.", shown);
            Assert.Equal(data, host.ChestZdo().GetByteArray("GearHeim.Loadouts"));
            Assert.Contains("(0,0) Bronze sword x1 [equipped]", host.Run("inv"));
        }
    }

    public class ProtectionTests
    {
        [Fact]
        public void A_chest_holding_items_stays_and_an_empty_one_can_be_removed()
        {
            var host = new Host();
            host.Run("press L", "type Melee", "click Save gear as new", "click Close");
            // A chest holding a stored set cannot be removed; after the set is equipped, the chest
            // is empty and removal succeeds.
            Assert.Equal("The Loadout Chest can't be removed.\n", host.Run("remove"));
            host.Run("press L", "click Equip", "click Close");
            Assert.Equal("The Loadout Chest is gone.\n", host.Run("remove"));
        }

        [Fact]
        public void A_broken_chest_drops_every_stored_item_untagged()
        {
            var host = new Host();
            host.Run("press L", "type Melee", "click Save gear as new", "click Close");
            var zdo = host.ChestZdo();
            var shown = host.Run("break", "inv");
            // Splitting on the drop text gives one more piece than there are drops, so 5 drops
            // match the 5 stored items.
            Assert.Equal(5, shown.Split("on the ground at (").Length - 1);
            Assert.Contains("Flint arrow x20\n", shown);
            Assert.DoesNotContain("(tagged)", shown);
            // The stored data is left as an empty array, not removed.
            Assert.Empty(zdo.GetByteArray("GearHeim.Loadouts"));
        }
    }
}
