/*
 * Before an obstacle spawns on the network, reads its spawn marker for a custom slot and pair key,
 * builds that card on the carrier, then tags the instance so it is built once.
 */
using HarmonyLib;
using Obstacles;
using UnityEngine;

namespace LanleVo.CustomContent;

/// Builds a custom card's content when its carrier spawns on the network, once
/// per instance.
[HarmonyPatch(typeof(Obstacle), "OnNetworkSpawn")]
internal static class VisualSwapPatch
{
	private static void Prefix(Obstacle __instance)
	{
		int slot, pairKey;
		try
		{
			if (!CardRegistry.TryReadMarker(__instance, out slot, out _, out pairKey) ||
				__instance.GetComponent<CustomObstacleTag>())
			{
				return;
			}
		}
		catch (System.Exception e)
		{
			Guard.Report("VisualSwap", e);
			return;
		}

		var custom = CardRegistry.Get(slot);
		try
		{
			// KeepCarrier cards only read the vanilla parts; all others are stripped first.
			var carrier = custom.KeepCarrier
				? VisualSwap.ReadCarrier(__instance)
				: VisualSwap.StripCarrier(__instance);
			custom.Build(__instance, carrier);

			// The tag is added only after Build returns, so a failed build leaves none.
			var tag = __instance.gameObject.AddComponent<CustomObstacleTag>();
			tag.Slot = slot;
			tag.Pair = pairKey;

			Plugin.Log.LogInfo($"VisualSwap: {custom.Id} built on {__instance.name}");
		}
		catch (System.Exception e)
		{
			Plugin.Log.LogError($"VisualSwap: {custom.Id} failed: {e}");
		}
	}
}
