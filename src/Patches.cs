/*
 * The Harmony patches that join the plug-in's hooks to the game's stations, build mode and
 * inventory window.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using JALVATOR.SmelterChests.UI;
using UnityEngine;

namespace JALVATOR.SmelterChests
{
    [HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class SmelterAwakePatch
    {
        private static void Postfix(Smelter __instance)
        {
            // A smelter whose ZDO is null is left alone; for any other, registration, the body and
            // the mirror are applied in that order.
            if (SmelterState.Zdo(__instance) == null) return;
            SmelterState.EnsureRegistered(__instance);
            StationBody.Ensure(__instance);
            StationMirror.Apply(__instance);
        }
    }

    // A held station skips its own update.
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
    internal static class SmelterUpdatePatch
    {
        /// <summary>
        /// Harmony skips the game's UpdateSmelter when this returns false, which happens only for a
        /// station that has a ZDO, is handled, and whose HoldTick returns true; because of the
        /// short-circuit, HoldTick is called only in that case.
        /// </summary>
        private static bool Prefix(Smelter __instance) =>
            SmelterState.Zdo(__instance) == null || !SmelterState.IsHandled(__instance) || !SmelterState.HoldTick(__instance);
    }

    // A held station does not show as working.
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.IsActive))]
    internal static class SmelterActivePatch
    {
        /// <summary>
        /// The game's answer is kept, except that a held station always reads as inactive.
        /// </summary>
        private static void Postfix(Smelter __instance, ref bool __result) => __result = __result && !SmelterState.IsHeld(__instance);
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.RPC_AddOre))]
    internal static class SmelterAddOrePatch
    {
        private static bool Prefix(Smelter __instance, string name, out int __state)
        {
            // The queue size before the ore is added goes to the postfix in __state, or 0 when
            // there is no ZDO; returning false when RefuseOverflow says so skips the game's
            // handler, so that ore is not queued.
            __state = SmelterState.Zdo(__instance) != null ? __instance.GetQueueSize() : 0;
            return !SmelterState.RefuseOverflow(__instance, name);
        }

        private static void Postfix(Smelter __instance, string name, int __state)
        {
            // Harmony runs this even when the prefix skipped the original; in that case the queue
            // has not grown, so AfterQueue is called only for ore that was really queued, as when
            // the queue goes from 3 to 4.
            var zdo = SmelterState.Zdo(__instance);
            if (zdo != null && SmelterState.HasCells(__instance) && __instance.GetQueueSize() > __state)
                StationCells.AfterQueue(__instance, zdo, name);
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.RemoveOneOre))]
    internal static class SmelterRemoveOrePatch
    {
        private static void Prefix(Smelter __instance)
        {
            var zdo = SmelterState.Zdo(__instance);
            // This runs before the game takes the front ore off, so the cells still see the queue
            // as it was.
            if (zdo != null && SmelterState.HasCells(__instance)) StationCells.BeforeRemoveFront(__instance, zdo);
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.QueueProcessed))]
    internal static class SmelterQueueProcessedPatch
    {
        /// <summary>
        /// When StoreStacked returns true, the game's QueueProcessed is skipped.
        /// </summary>
        private static bool Prefix(Smelter __instance, string ore) => !StationStore.StoreStacked(__instance, ore);
    }

    // Output waits while the output chest is busy.
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.SpawnProcessed))]
    internal static class SmelterSpawnProcessedPatch
    {
        private static bool Prefix(Smelter __instance)
        {
            var zdo = SmelterState.Zdo(__instance);
            return zdo == null || !SmelterState.TakesChests(__instance) || !StationChests.WaitForOutChest(__instance, zdo);
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.Spawn))]
    internal static class SmelterSpawnPatch
    {
        /// <summary>
        /// When KeepProduct returns true, the game's Spawn is skipped.
        /// </summary>
        private static bool Prefix(Smelter __instance, string ore, int stack) => !StationStore.KeepProduct(__instance, ore, stack);
    }

    // The add-ore switch of a station with a window opens the panel.
    [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
    internal static class SwitchInteractPatch
    {
        private static bool Prefix(Switch __instance, bool hold, ref bool __result)
        {
            var smelter = __instance.GetComponentInParent<Smelter>();
            // A hold, a switch outside a smelter, any switch other than the add-ore one, or a
            // smelter without a window is passed on to the game's Interact.
            if (hold || smelter == null || smelter.m_addOreSwitch != __instance || !SmelterState.HasWindow(smelter)) return true;
            __result = SmelterPanel.Open(smelter, __instance);
            // When the panel opens, the game's Interact is skipped and the call reports true; when
            // it does not open, the game's Interact runs and sets __result itself.
            return !__result;
        }
    }

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
    internal static class CookingUpdatePatch
    {
        private static void Postfix(CookingStation __instance)
        {
            var nview = __instance.m_nview;
            // Only the owner of a chest-only station's ZDO runs the chest tick, after the game's
            // cooking update, and the station is remembered before it is ticked.
            if (nview != null && nview.IsOwner() && SmelterState.IsChestOnlyPrefab(nview.GetZDO().GetPrefab()))
            {
                StationChests.Remember(__instance);
                StationChests.TickCooking(__instance, nview.GetZDO());
            }
        }
    }

    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.SlowUpdate))]
    internal static class FermenterUpdatePatch
    {
        private static void Postfix(Fermenter __instance)
        {
            // Only the owner ticks the fermenter's chests, after the game's slow update has run.
            if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            StationChests.Remember(__instance);
            FermenterChests.Tick(__instance);
        }
    }

    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
    internal static class FermenterHoverPatch
    {
        private static void Postfix(Fermenter __instance, ref string __result) => __result = FermenterChests.Hover(__instance, __result);
    }

    // A station that takes chests lists them on the line after the first of its hover text.
    [HarmonyPatch]
    internal static class StationHoverPatch
    {
        /// <summary>
        /// One postfix serves both methods; its instance is typed as Component, so it binds to a
        /// Smelter and a CookingStation alike.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.OnHoverAddOre));
            yield return AccessTools.Method(typeof(CookingStation), nameof(CookingStation.GetHoverText));
        }

        private static void Postfix(Component __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || !StationChests.TakesChests(__instance)) return;
            var newline = __result.IndexOf('\n');
            var line = "\n" + StationChests.Describe(__instance);
            // For "Oven\n[E] Add", the chests line goes in at the first newline, which gives
            // "Oven\n<chests>\n[E] Add"; a hover text with no newline gets the line appended.
            __result = newline >= 0 ? __result.Insert(newline, line) : __result + line;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    internal static class PlacementGhostPatch
    {
        private static void Postfix(Player __instance)
        {
            // Both calls run after the game has placed the ghost for this frame, with the
            // mirroring done before the snap.
            StationMirror.Ghost(__instance);
            StationChests.SnapGhost(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    internal static class PlacePiecePatch
    {
        private static void Prefix(Piece piece) => StationMirror.BeforePlace(piece);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    internal static class SelectedItemPatch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            // Placing a carried ghost on a cell ends the click; otherwise, a Move on the player
            // grid with an item that MoveIn takes skips the game's handling, and anything else
            // goes to the game.
            if (SmelterPanel.PutGhostInInventory(grid, pos)) return false;
            return !(mod == InventoryGrid.Modifier.Move && item != null && grid == __instance.m_playerGrid && SmelterPanel.MoveIn(item));
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    internal static class DropItemPatch
    {
        private static bool Prefix(Inventory inventory, int amount, ref bool __result)
        {
            // When the panel drops a ghost, the game's DropItem is skipped and the call reports
            // success.
            if (!SmelterPanel.DropGhostOnGround(inventory, amount)) return true;
            __result = true;
            return false;
        }
    }
}
