/*
 * Harmony patches on game methods: one blocks removing a piece while its LoadoutChest still holds
 * items, the other skips the hotbar action when a number key is pressed together with every
 * modifier of a GearHeim quick key.
 */
using HarmonyLib;
using UnityEngine;
using System.Linq;

namespace GearHeim
{
    [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    static class PieceCanBeRemovedPatch
    {
        static void Postfix(Piece __instance, ref bool __result)
        {
            // Only ever narrows an allowed removal; a false result from the original is kept.
            if (!__result) return;
            LoadoutChest c = __instance.GetComponent<LoadoutChest>();
            if (c != null && c.HasStoredItems())
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
    static class UseHotbarItemPatch
    {
        static bool Prefix(int index)
        {
            // Maps the slot index to its number key, e.g. index 3 gives Alpha3.
            KeyCode mainKey = KeyCode.Alpha0 + index;
            foreach (var entry in GearHeimPlugin.QuickKeys)
            {
                var sc = entry.Value;
                // Shortcuts without modifiers never match, so a plain number key still reaches the
                // hotbar; returning false skips the original.
                if (sc.MainKey == mainKey && sc.Modifiers.Any() && sc.Modifiers.All(Input.GetKey))
                    return false; // handled by GearHeim
            }
            return true;
        }
    }
}
