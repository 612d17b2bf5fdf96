/*
 * Harmony patches on the local player's placement. Before and after each UpdatePlacement call, the
 * held stake item is checked and, once spent, swapped for another stake stack. Each new placement
 * ghost's stake component is passed to the overlay.
 */
using HarmonyLib;
using UnityEngine;

namespace HazelStakes
{
    [HarmonyPatch]
    internal static class PlacementPatches
    {
        // Keeps a stake equipped while placing: when the held stack is used up or gone from
        // the inventory, it's unequipped and the next stake stack in the inventory is equipped.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static void BeforePlacement(Player __instance, ItemDrop.ItemData ___m_rightItem)
        {
            RefreshHeldStack(__instance, ___m_rightItem);
        }

        // Again after placing, since the stack may have run out in this call.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static void AfterPlacement(Player __instance, ItemDrop.ItemData ___m_rightItem)
        {
            RefreshHeldStack(__instance, ___m_rightItem);
        }

        private static void RefreshHeldStack(Player player, ItemDrop.ItemData held)
        {
            if (player != Player.m_localPlayer) return;

            // Only stake items are managed; any other held item, or none, is left alone.
            if (!IsStakeItem(held)) return;

            Inventory inv = player.GetInventory();

            // Healthy: its stack still counts and it's still in the inventory.
            if (held.m_stack > 0 && inv.ContainsItem(held)) return;

            // Unequipping comes first, so if no other stack is found the spent stack is not left
            // held.
            player.UnequipItem(held, false);
            // Takes the first stake stack in inventory order; with none left, the player ends with
            // nothing in hand.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (IsStakeItem(item) && item.m_stack > 0)
                {
                    player.EquipItem(item, false);
                    return;
                }
            }
        }

        private static bool IsStakeItem(ItemDrop.ItemData item) =>
            item?.m_dropPrefab && item.m_dropPrefab.name == HazelStakesPlugin.ItemPrefabName;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        private static void SetupPlacementGhostPostfix(Player __instance, GameObject ___m_placementGhost)
        {
            if (__instance != Player.m_localPlayer) return;
            // Hands the current placement ghost's stake, if any, to the overlay.
            TerritoryOverlay.SetGhost(___m_placementGhost
                ? ___m_placementGhost.GetComponent<HazelStake>()
                : null);
        }
    }
}
