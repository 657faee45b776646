// Stand-in for Jotunn, the Valheim modding library, not the real thing: custom pieces cloned from the
// game's prefabs and kept by piece table, the "vanilla prefabs available" event that the host fires,
// and GUI helpers that make plain GameObjects with Text, InputField and Button components.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public string Category { get; }

        // An inactive clone of the game's prefab, renamed, its Piece described by the config.
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            PieceTable = config.PieceTable;
            Category = config.Category;
            var basePrefab = ZNetScene.instance.GetPrefab(baseName);
            if (basePrefab == null) return;
            PiecePrefab = basePrefab.CloneTree(null);
            PiecePrefab.SetActive(false);
            PiecePrefab.name = name;
            Piece = PiecePrefab.GetComponent<Piece>();
            Piece.m_name = config.Name;
            Piece.m_description = config.Description;
            Piece.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_amountPerLevel = r.AmountPerLevel,
                m_recover = r.Recover
            }).ToArray();
        }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        // The host calls this once the game's prefabs exist.
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly Dictionary<string, CustomPiece> m_pieces = new Dictionary<string, CustomPiece>();

        public bool AddPiece(CustomPiece piece)
        {
            if (piece.PiecePrefab == null) return false;
            // Only records the piece by prefab name for GetPiece. Jotunn's PieceManager also
            // registers the prefab with the game and adds it to its piece table, so the hammer can
            // build it.
            m_pieces[piece.PiecePrefab.name] = piece;
            return true;
        }

        public CustomPiece GetPiece(string name) => m_pieces.TryGetValue(name, out var piece) ? piece : null;
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        // The canvas the host makes for custom windows.
        public static GameObject CustomGUIFront { get; set; }

        public static bool IsInputBlocked { get; private set; }

        public static void BlockInput(bool state) => IsInputBlocked = state;

        public Color ValheimOrange => new Color(1f, 0.63f, 0.24f);
        public Color ValheimBeige => new Color(0.85f, 0.8f, 0.7f);
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        /// <summary>
        /// The layout, size and draggable arguments are ignored here, unlike Jotunn, which builds a
        /// sized RectTransform with a wood-panel image.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable) => Make("Woodpanel", parent);

        /// <summary>
        /// The font, size, colour, outline and layout arguments are ignored; only the text is kept,
        /// unlike Jotunn, which applies them all.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Make("Text", parent);
            go.AddComponent<Text>().text = text;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            var go = Make("InputField", parent);
            go.AddComponent<InputField>();
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            var go = Make("Button", parent);
            go.AddComponent<Button>();
            Make("Text", go.transform).AddComponent<Text>().text = text;
            return go;
        }

        private static GameObject Make(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            return go;
        }
    }
}
