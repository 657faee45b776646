using System.IO;
using System.Linq;
using GearHeim.Example;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GearHeim.Tests
{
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
}
