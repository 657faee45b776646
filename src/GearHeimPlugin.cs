/*
 * Plugin entry point. Awake binds the settings that other classes read through the static config
 * fields, waits for vanilla prefabs before building the Loadout Chest piece, and applies every
 * Harmony patch in the assembly. Update polls the menu and quick-switch hotkeys each frame, and
 * OnDestroy removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace GearHeim
{
    /// <summary>
    /// Every player needs the mod, and the minor versions must match.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class GearHeimPlugin : BaseUnityPlugin
    {
        public const string Guid = "syvatra.GearHeim";
        public const string Name = "GearHeim";
        public const string Version = "1.0.0";

        public const string ChestPrefab = "piece_gearheim_loadoutchest";
        /// <summary>
        /// The vanilla chest that the Loadout Chest is cloned from.
        /// </summary>
        private const string ChestBasePrefab = "piece_chest";

        internal static ManualLogSource Log;
        internal static ConfigEntry<RangeMode> Mode;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<bool> RefillFromChests;
        internal static ConfigEntry<KeyboardShortcut> MenuKey;
        internal static ConfigEntry<KeyboardShortcut>[] QuickKeys;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Mode = Config.Bind("General", "RangeMode", RangeMode.Workbench,
                "Where GearHeim works. Workbench = inside your base: within build range of the workbench you're near (workbenches with overlapping ranges count as one base). Distance = within 'Range' meters of you.");
            Range = Config.Bind("General", "Range", 50f,
                "Used when RangeMode is Distance: how far (in meters, straight line including height) Loadout Chests and restocking chests can be.");
            RefillFromChests = Config.Bind("General", "RefillFromChests", true,
                "Top up food, potions, ammo and other stackables to their saved amounts from ordinary chests in the same base.");
            MenuKey = Config.Bind("Hotkeys", "OpenMenu", new KeyboardShortcut(KeyCode.L),
                "Open the loadout menu (works anywhere in a base with a Loadout Chest).");
            // Five quick keys are bound as SwitchToLoadout1 to SwitchToLoadout5, each defaulting
            // to Left Alt plus a digit. For i = 2 the key is Alpha1 + 2, which is Alpha3, and the
            // entry is named SwitchToLoadout3.
            QuickKeys = new ConfigEntry<KeyboardShortcut>[5];
            for (var i = 0; i < QuickKeys.Length; i++)
            {
                QuickKeys[i] = Config.Bind("Hotkeys", $"SwitchToLoadout{i + 1}",
                    new KeyboardShortcut(KeyCode.Alpha1 + i, KeyCode.LeftAlt),
                    $"Switch straight to loadout #{i + 1} as listed in the loadout menu.");
            }

            // The piece clones a vanilla prefab, so it can only be built once those prefabs are
            // loaded.
            PrefabManager.OnVanillaPrefabsAvailable += AddLoadoutChest;
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(GearHeimPlugin).Assembly);
            Log.LogInfo($"{Name} {Version} loaded");
        }

        private void AddLoadoutChest()
        {
            // Unsubscribing first keeps the piece from being added twice if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddLoadoutChest;

            var piece = new CustomPiece(ChestPrefab, ChestBasePrefab, new PieceConfig
            {
                Name = "Loadout Chest",
                Description = "Holds your gear loadouts. Switch loadouts from anywhere within range.",
                PieceTable = "Hammer",
                Category = "Furniture",
                Requirements = new[] { new RequirementConfig("FineWood", 10, 0, true), new RequirementConfig("Bronze", 2, 0, true) }
            });
            var clone = piece.PiecePrefab;
            if (clone == null)
            {
                Log.LogError($"Could not clone {ChestBasePrefab}; Loadout Chest disabled.");
                return;
            }
            // The cloned Container is removed, so the Loadout Chest is not an ordinary storage
            // chest and ChestSupply never finds it as a restock source. LoadoutChest handles
            // interaction instead.
            var container = clone.GetComponent<Container>();
            if (container != null)
            {
                UnityEngine.Object.DestroyImmediate(container);
            }
            clone.AddComponent<LoadoutChest>();
            PieceManager.Instance.AddPiece(piece);
        }

        private void Update()
        {
            // The menu updates every frame, before the player and typing checks.
            LoadoutMenu.Update();
            var player = Player.m_localPlayer;
            if (player == null || LoadoutMenu.IsTyping())
            {
                return;
            }
            // The menu key takes priority. Quick keys are ignored while the menu is open or text
            // is being typed, and at most one quick key is handled per frame.
            if (MenuKey.Value.IsDown())
            {
                LoadoutMenu.Toggle();
                return;
            }
            if (LoadoutMenu.IsOpen)
            {
                return;
            }
            for (var i = 0; i < QuickKeys.Length; i++)
            {
                if (QuickKeys[i].Value.IsDown())
                {
                    // The index is zero-based: the key for loadout #1 passes 0.
                    LoadoutService.SwitchToListed(player, i);
                    return;
                }
            }
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under this plugin's id.
            _harmony?.UnpatchAll(Guid);
        }
    }
}
