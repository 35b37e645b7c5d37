/*
 * Harmony postfix on the car's SetHonk input handler that forwards a honk to the plugin's radio,
 * but only for the locally owned player driving that car.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace LanleVo.Radio;
[HarmonyPatch]
internal static class RadioCustomHornInputPatch {
  /// <summary>
  /// The method is chosen by name and by its CallbackContext parameter.
  /// </summary>
  static System.Reflection.MethodBase TargetMethod()=>AccessTools.Method(
    typeof(SphereCarController),"SetHonk",new[]{typeof(InputAction.CallbackContext)});
  [HarmonyPostfix]static void Postfix(SphereCarController __instance,InputAction.CallbackContext __0) {
    // Only the performed phase passes, so started and canceled callbacks do not notify.
    if(!__0.performed)return;
    var plugin=RadioPlugin.Instance;
    if(!plugin||plugin.Radio==null)return;
    var p=RadioGame.Players.FirstOrDefault(x=>x&&x.IsOwner&&x.controller==__instance);
    if(p)plugin.Radio.NotifyHonk(p);
  }
}
