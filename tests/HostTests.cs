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

        public static ZDO ChestZdo(this Host host) => host.NearestChest().GetComponent<ZNetView>().GetZDO();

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
            var log = new StringWriter();
            var console = System.Console.Out;
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/syvatra.GearHeim.cfg", "[General]\nRange = 30\n");
            System.Console.SetOut(log);
            try { new Host(); }
            finally
            {
                System.Console.SetOut(console);
                File.Delete("BepInEx/config/syvatra.GearHeim.cfg");
            }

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
            Assert.Contains("Loadout Chest ( 0 loadouts )\n[<color=yellow><b>E</b></color>] Manage loadouts", host.Run("look"));
            Assert.Contains("| Loadouts", host.Run("use"));
            host.Run("type Melee", "click Save gear as new");
            Assert.Contains("( 1 loadout )", host.Run("look"));
        }

        [Fact]
        public void Unreadable_data_and_foreign_wards_are_shown()
        {
            var host = new Host();
            var other = new ZPackage();
            other.Write(2);
            host.ChestZdo().Set("GearHeim.Loadouts", other.GetArray());
            Assert.Contains("( data unreadable )", host.Run("look"));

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
            Assert.Equal("You need to be in your base (near a workbench) to change loadouts.\n", host.Run("walk 100 100", "press L"));
            host.Run("walk 1 0", "break");
            Assert.Equal("No Loadout Chest in this base.\n", host.Run("press L"));
        }

        [Fact]
        public void Menu_lists_sets_by_name_with_state_and_quick_key()
        {
            var host = new Host();
            host.NearestChest().Save(Enumerable.Range(1, 10).Reverse().Select(n => new StoredLoadout
            {
                Def = new LoadoutDef { Id = "set" + n, Name = $"Set {n:00}", Owner = Host.PlayerId }
            }).ToList());
            var menu = host.Run("press L");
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
            host.Player.m_customData.Remove("GearHeim.Worn");
            Assert.Contains("| Melee  <color=#a0a0a0>(elsewhere, Alpha1 + LeftAlt)</color>", host.Run("press L", "press L"));
        }

        [Fact]
        public void Open_menu_blocks_hotbar_and_quick_keys()
        {
            var host = new Host();
            host.Run("press L");
            Assert.DoesNotContain("No loadout #1", host.Run("press LeftAlt+Alpha1"));
            Assert.Contains("(0,0) Bronze sword x1 [equipped]", host.Run("press Alpha1", "inv"));
        }
    }
}
