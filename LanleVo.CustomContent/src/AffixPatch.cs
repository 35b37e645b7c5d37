using HarmonyLib;
using Obstacles;
using Obstacles.ObstacleAffixes;
using UnityEngine;

namespace LanleVo.CustomContent;

/// Custom cards apply the affix carried in their spawn marker directly and skip
/// the vanilla `ApplyAffix`.
[HarmonyPatch(typeof(Obstacle), nameof(Obstacle.ApplyAffix))]
internal static class AffixPatch
{
	private static bool Prefix(Obstacle __instance)
	{
		return Guard.Prefix("Affix", () =>
		{
			if (!CardRegistry.TryReadMarker(__instance, out _, out var affix, out _))
			{
				return true;
			}

			// Affix 0 applies nothing, yet the vanilla method is still skipped for custom cards.
			if (affix > 0)
			{
				var description = ObstacleAffixManager.GetAffixByIndex(affix);
				if (description && description.IsValid && description.callbacks)
				{
					description.callbacks.Apply(__instance);
					Plugin.Log.LogInfo($"Affix: applied {description.name} to {__instance.name}");
				}
			}

			// Skips vanilla ApplyAffix, which would read the encoded index as a plain affix index.
			return false;
		});
	}
}
