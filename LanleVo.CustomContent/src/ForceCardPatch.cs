using HarmonyLib;
using Obstacles;
using Obstacles.ObstacleAffixes;
using System;
using System.Linq;
using UnityEngine;

namespace LanleVo.CustomContent;

/// Debug option: replace the drawn candidates with custom cards so they can be
/// seen on offer.
[HarmonyPatch(typeof(ObstacleManager), nameof(ObstacleManager.GetRandomObstaclesDescriptions))]
internal static class ForceCardPatch
{
	/// <summary>
	/// Shared across calls, so forced ids keep rotating from one offer to the next.
	/// </summary>
	private static int _next;

	/// The arrays handed back are written in place, keeping card and affix
	/// pairs together.
	private static void Postfix(bool modifierOnly,
		((int, ObstacleDescription)[], (int, ObstacleAffixDescription)[]) __result)
	{
		Guard.Run("Debug.ForceCard", () => Force(modifierOnly, __result));
	}

	private static void Force(bool modifierOnly,
		((int, ObstacleDescription)[], (int, ObstacleAffixDescription)[]) result)
	{
		var forced = CardConfig.ForceCard.Value;
		// Modifier-only rolls are skipped: replacing their cards would change what the roll was
		// for.
		if (string.IsNullOrWhiteSpace(forced) || modifierOnly || result.Item1.Length == 0)
		{
			return;
		}

		if (forced.Trim() == "*")
		{
			// Only draftable cards: partner-only and retired ones stay out.
			FillWithCustomCards(result,
				CardRegistry.Entries.Where(e => e.IsDraftable).Select(e => e.Id).ToArray());
			return;
		}

		if (forced.Contains(","))
		{
			FillWithCustomCards(result,
				forced.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray());
			return;
		}

		var description = CardRegistry.DescriptionOf(forced);
		var index = description ? ObstacleManager.GetIndexFromDescription(description, false) : -1;
		if (index < 0)
		{
			Plugin.Log.LogWarning($"Debug.ForceCard: '{forced}' isn't a registered custom card");
			return;
		}

		// Negative affix indexes from config are clamped to 0.
		var affix = Math.Max(0, CardConfig.ForceAffixIndex.Value);
		// Only slot 0 is replaced; the other candidates stay as drawn.
		result.Item1[0] = (index, description);
		result.Item2[0] = (affix, ObstacleAffixManager.GetAffixByIndex(affix));
		Plugin.Log.LogInfo($"Debug.ForceCard: slot 0 is {forced} (index {index}, affix {affix})");
	}

	private static void FillWithCustomCards(
		((int, ObstacleDescription)[], (int, ObstacleAffixDescription)[]) result, string[] ids)
	{
		var count = ids.Length;
		if (count == 0)
		{
			return;
		}

		// Rotate through the ids across slots and calls, skipping any that
		// aren't registered.
		for (var i = 0; i < result.Item1.Length; i++)
		{
			// At most one full pass over the ids per slot; a slot keeps its drawn card if none are
			// registered.
			for (var j = 0; j < count; j++)
			{
				var description = CardRegistry.DescriptionOf(ids[_next++ % count]);
				var index = description ? ObstacleManager.GetIndexFromDescription(description, false) : -1;
				if (index >= 0)
				{
					result.Item1[i] = (index, description);
					// Filled slots always get affix 0.
					result.Item2[i] = (0, ObstacleAffixManager.GetAffixByIndex(0));
					break;
				}
			}
		}

		Plugin.Log.LogInfo($"Debug.ForceCard: filled {result.Item1.Length} slots with custom cards");
	}
}
