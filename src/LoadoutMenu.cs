/*
 * Shows a centered wooden panel for listing, equipping, deleting and saving gear loadouts, built
 * through Jotunn's GUIManager. Open picks the chest the menu works against and blocks game input;
 * Rebuild then destroys and recreates the whole panel from fresh LoadoutService data. Button
 * callbacks call LoadoutService or re-run Rebuild, and Refresh lets outside code redraw while the
 * panel is open. The static fields hold the panel, name field, chosen chest and a pending delete
 * confirmation. Update must run every frame to close the panel on Escape or when the player or
 * chest goes away.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace GearHeim;

internal static class LoadoutMenu
{
    private const float Width = 600f;
    private const float RowHeight = 40f;
    /// <summary>
    /// Caps both the rows drawn and the height reserved for them; further loadouts only get a "+N
    /// more" line.
    /// </summary>
    private const int MaxRows = 8;

    private static GameObject _panel;
    private static InputField _nameField;
    /// <summary>
    /// Chest handed to the save and store calls; set by Open, cleared by Close.
    /// </summary>
    private static LoadoutChest _chest;
    /// <summary>
    /// Id whose Delete button has been clicked once; Open clears it, Close does not.
    /// </summary>
    private static string _confirmDeleteId;

    public static bool IsOpen => _panel != null && _panel.activeSelf;

    public static void Toggle()
    {
        // Toggle opens with a null chest, so it always goes through the base-area lookup below.
        if (IsOpen)
            Close();
        else
            Open(null);
    }

    public static void Open(LoadoutChest chest)
    {
        Player player = Player.m_localPlayer;
        if (player == null || GUIManager.CustomGUIFront == null)
            return;

        BaseArea area = BaseArea.For(player.transform.position);

        if (chest == null)
        {
            if (!area.IsValid)
            {
                LoadoutService.Message(player, "You need to be in your base (near a workbench) to change loadouts.");
                return;
            }

            List<LoadoutChest> chests = LoadoutChest.InArea(area);
            if (chests.Count == 0)
            {
                LoadoutService.Message(player, "No Loadout Chest in this base.");
                return;
            }

            // When the area holds several chests, the first one in the returned list is used.
            chest = chests[0];
        }

        _chest = chest;
        _confirmDeleteId = null;
        Rebuild();
        GUIManager.BlockInput(true);
    }

    /// <summary>
    /// Close still sends BlockInput(false) when no panel exists.
    /// </summary>
    public static void Close()
    {
        if (_panel != null)
            Object.Destroy(_panel);

        _panel = null;
        _nameField = null;
        _chest = null;
        GUIManager.BlockInput(false);
    }

    public static void Refresh()
    {
        if (IsOpen)
            Rebuild();
    }

    public static void ClearName()
    {
        if (_nameField != null)
            _nameField.text = "";
    }

    public static void Update()
    {
        if (!IsOpen)
            return;

        if (Input.GetKeyDown(KeyCode.Escape) || Player.m_localPlayer == null || _chest == null || !_chest.IsValid)
            Close();
    }

    /// <summary>
    /// True when the name field or chat has focus, or when the console, text input or menu is
    /// visible.
    /// </summary>
    public static bool IsTyping() =>
        (_nameField != null && _nameField.isFocused)
        || (Chat.instance != null && Chat.instance.HasFocus())
        || Console.IsVisible()
        || TextInput.IsVisible()
        || Menu.IsVisible();

    private static void Rebuild()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
            return;

        // Read before the old panel is destroyed, so text typed into the name field survives a
        // rebuild such as a Delete click.
        string draftName = _nameField != null ? _nameField.text : "";

        if (_panel != null)
            Object.Destroy(_panel);

        BaseArea area = BaseArea.For(player.transform.position);
        // Outside a valid area the list is empty, leaving only the empty message and the save
        // controls.
        List<LoadoutListing> listings = area.IsValid ? LoadoutService.List(player, area) : new List<LoadoutListing>();
        LoadoutDef worn = LoadoutService.GetWorn(player);

        // Three listings give 190 + 120 + 150 = 460; none still reserves one row (380); twelve are
        // capped at eight (660).
        int rows = Mathf.Max(1, Mathf.Min(listings.Count, MaxRows));
        float height = 190f + rows * RowHeight + 150f;

        GUIManager gui = GUIManager.Instance;
        _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f), Vector2.zero, Width, height, false);

        // y is an offset below the panel's top-center anchor and is lowered after each element.
        float y = -30f;
        Text("Loadouts", y, 28, gui.ValheimOrange);
        y -= 34f;
        Text(worn != null ? "Wearing: " + worn.Name : "Not wearing a saved loadout", y, 18, gui.ValheimBeige);
        y -= 44f;

        if (listings.Count == 0)
        {
            Text("No loadouts yet. Name one below and save your current gear.", y, 16, Color.white);
            y -= RowHeight;
        }

        for (int i = 0; i < listings.Count && i < MaxRows; i++)
        {
            LoadoutListing listing = listings[i];
            // Only rows with a configured quick key get a key suffix; later rows get an empty
            // string and none.
            string key = i < GearHeimPlugin.QuickKeys.Length ? GearHeimPlugin.QuickKeys[i].Value.ToString() : "";
            // Worn wins over stored, so a worn loadout never shows its item count.
            string state = listing.Worn ? "worn" : listing.Stored ? $"{listing.ItemCount} items" : "elsewhere";

            RowText($"{listing.Def.Name}  <color=#a0a0a0>({state}{(key.Length > 0 ? ", " + key : "")})</color>", y);

            if (listing.Stored)
                Button("Equip", 110f, y, 90f, () => { LoadoutService.Switch(Player.m_localPlayer, listing.Def.Id); });

            // First click marks this id and the rebuild shows "Sure?"; the second deletes. A click
            // on another row moves the mark.
            Button(_confirmDeleteId == listing.Def.Id ? "Sure?" : "Delete", 210f, y, 90f, () =>
            {
                if (_confirmDeleteId != listing.Def.Id)
                {
                    _confirmDeleteId = listing.Def.Id;
                }
                else
                {
                    _confirmDeleteId = null;
                    LoadoutService.Delete(Player.m_localPlayer, listing);
                }

                Rebuild();
            });

            y -= RowHeight;
        }

        if (listings.Count > MaxRows)
        {
            // With eleven loadouts this reads "+3 more".
            Text($"+{listings.Count - MaxRows} more (use the hotkeys or delete some)", y, 14, Color.gray);
            y -= RowHeight;
        }

        y -= 16f;

        // Save current

        GameObject nameGo = gui.CreateInputField(_panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(-95f, y), InputField.ContentType.Standard, "New loadout name", 18, 360f, 34f);
        _nameField = nameGo.GetComponent<InputField>();
        _nameField.characterLimit = 32;
        _nameField.text = draftName;

        // Saves with the field text as typed; the field is not cleared here, ClearName does that.
        Button("Save gear as new", 195f, y, 180f, () => { LoadoutService.SaveNew(Player.m_localPlayer, _chest, _nameField.text); });
        y -= 48f;

        // The update and store buttons exist only while a saved loadout is worn.
        if (worn != null)
        {
            Button("Save changes to '" + Shorten(worn.Name) + "'", -140f, y, 270f,
                () => { LoadoutService.UpdateWorn(Player.m_localPlayer, _chest); });

            Button("Store it", 120f, y, 150f, () => { LoadoutService.StoreWorn(Player.m_localPlayer, _chest); });
        }

        Button("Close", 235f, y, 100f, Close);
    }

    /// <summary>
    /// A 20-character name becomes its first 13 characters plus an ellipsis; names of 14 or fewer
    /// stay as they are.
    /// </summary>
    private static string Shorten(string s) => s.Length > 14 ? s.Substring(0, 13) + "…" : s;

    private static void Text(string text, float y, int size, Color color)
    {
        GUIManager gui = GUIManager.Instance;
        GameObject go = gui.CreateText(text, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, y), gui.AveriaSerifBold, size, color, true, Color.black, 560f, 30f, false);
        go.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
    }

    private static void RowText(string text, float y)
    {
        GUIManager gui = GUIManager.Instance;
        GameObject go = gui.CreateText(text, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(-100f, y), gui.AveriaSerifBold, 18, Color.white, true, Color.black, 360f, 32f, false);
        Text t = go.GetComponent<Text>();
        t.alignment = TextAnchor.MiddleLeft;
        // Rich text lets the grey color tag in each row label render.
        t.supportRichText = true;
    }

    private static void Button(string label, float x, float y, float width, System.Action onClick)
    {
        GUIManager gui = GUIManager.Instance;
        GameObject go = gui.CreateButton(label, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(x, y), width, 34f);
        go.GetComponent<Button>().onClick.AddListener(() => onClick());
    }
}

/// <summary>
/// One row of the menu, as returned by LoadoutService.List; Stored decides whether Equip appears,
/// and Worn and ItemCount feed the state label.
/// </summary>
internal class LoadoutListing
{
    public LoadoutDef Def;
    public LoadoutChest Chest;
    public bool Stored;
    public bool Worn;
    public int ItemCount;
}
