using HarmonyLib;
using Menus;
using Obstacles;
using Player;
using UnityEngine.InputSystem;

namespace LanleVo.FishyCards
{
    /// <summary>The throw is an action of the player's input map from the moment the game sets it up.</summary>
    [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.InitInputs))]
    internal static class CoconutActionPatch
    {
        private static void Postfix(PlayerInput playerInput)
        {
            if (playerInput != null) Coconut.EnsureAction(playerInput.actions);
        }
    }

    /// <summary>The controls menu names the throw in the player's language.</summary>
    [HarmonyPatch(typeof(ControlsMenu), nameof(ControlsMenu.GetActionName))]
    internal static class CoconutActionNamePatch
    {
        private static void Postfix(InputAction action, ref string __result)
        {
            if (action != null && action.name == Coconut.ActionName) __result = Loc.CoconutAction;
        }
    }

    /// <summary>The controls menu gets a rebind row for the throw, after the game's own rows.</summary>
    [HarmonyPatch(typeof(ControlsMenu), nameof(ControlsMenu.BuildRows))]
    internal static class CoconutRebindRowPatch
    {
        private static void Postfix(ControlsMenu __instance, PlayerData playerData)
        {
            InputAction action = Coconut.ActionOf(playerData);
            if (action != null && !__instance.rows.Exists(r => r && r.action == action)) __instance.AddRow(action, playerData);
        }
    }

    /// <summary>A modifier card leaves the board once applied, but a coconut stays until the next round
    /// so its kills are credited to it.</summary>
    [HarmonyPatch(typeof(ObstacleManager), nameof(ObstacleManager.Delete))]
    internal static class CoconutKeepPatch
    {
        private static bool Prefix(Obstacle obstacle) => Coconut.Releasing || obstacle == null || !Coconut.Kept.Contains(obstacle);
    }
}
