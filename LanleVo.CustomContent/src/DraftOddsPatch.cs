using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Obstacles;
using UnityEngine;

namespace LanleVo.CustomContent;

/// Marks the span of a draft roll, so the odds patch only narrows pools drawn
/// for an offer.
[HarmonyPatch(typeof(ObstacleManager), nameof(ObstacleManager.GetRandomObstaclesDescriptions))]
internal static class DraftRollScope
{
	/// <summary>
	/// Static and not reentrant: a nested roll would clear it when the inner call ends.
	/// </summary>
	internal static bool Active;

	private static void Prefix() => Active = true;
	/// <summary>
	/// A finalizer runs even when the original throws, so Active never stays set after a failed
	/// roll.
	/// </summary>
	private static Exception Finalizer(Exception __exception)
	{
		Active = false;
		return __exception;
	}
}

/// Narrows the pool of each weighted pick: excluded cards drop out, then the
/// pick goes to either custom or vanilla cards by the configured chance.
[HarmonyPatch(typeof(ObstacleDescription), "GetRandomWeightedObstacleDescription")]
internal static class DraftOddsPatch
{
	private static void Prefix(ref ObstacleDescription[] descriptions,
		Dictionary<ObstacleDescription, int> selectionHistory,
		(int slotIndex, ObstacleDescription) [] currentList, int currentCount)
	{
		try
		{
			// On a throw the pool passed in is left as it was.
			descriptions = Narrow(
				descriptions, selectionHistory, currentList, currentCount);
		}
		catch (Exception e)
		{
			Guard.Report("DraftOdds", e);
		}
	}

	private static ObstacleDescription[] Narrow(ObstacleDescription[] descriptions,
		Dictionary<ObstacleDescription, int> selectionHistory,
		(int slotIndex, ObstacleDescription) [] currentList, int currentCount)
	{
		if (!DraftRollScope.Active || descriptions == null || descriptions.Length == 0)
		{
			return descriptions;
		}

		// Drop excluded cards, as long as something drawable is left.
		if (descriptions.Any(CatalogSync.IsExcluded))
		{
			var available = descriptions.Where(d => !CatalogSync.IsExcluded(d)).ToArray();
			// If every remaining card has zero weight the exclusion is dropped, so the game never
			// rolls an empty pool.
			if (available.Any(d => Weight(d, selectionHistory, currentList, currentCount) > 0))
			{
				descriptions = available;
			}
		}

		// Example: a chance of 0.25 narrows to custom cards in about one pick in four; the rest
		// narrow to vanilla.
		var wantCustom = UnityEngine.Random.value < CardConfig.CustomCardChance.Value;
		// The `d &&` check skips destroyed descriptions, which Unity treats as false.
		var preferred = descriptions.Where(d => d && (CardRegistry.SlotOf(d) >= 0) == wantCustom).ToArray();
		if (preferred.Length == 0 || !preferred.Any(
				d => Weight(d, selectionHistory, currentList, currentCount) > 0))
		{
			return descriptions;
		}

		return preferred;
	}

	/// A card's draw weight given what has been drawn so far, so a narrowed pool
	/// is only used when it still holds something drawable.
	private static int Weight(ObstacleDescription d,
		Dictionary<ObstacleDescription, int> history,
		(int slotIndex, ObstacleDescription) [] currentList, int currentCount)
	{
		if (!d.IsContextValid(currentList))
		{
			return 0;
		}

		// A negative maxQuantity means no limit.
		if (d.maxQuantity < 0)
		{
			return d.RarityWeight;
		}

		if (d.maxQuantity == 0)
		{
			return 0;
		}

		var drawn = 0;
		if (currentList != null)
		{
			for (var i = 0; i < currentCount && i < currentList.Length; i++)
			{
				if (currentList[i].Item2 == d)
				{
					drawn++;
				}
			}
		}

		if (history != null && history.TryGetValue(d, out var fromHistory))
		{
			drawn += fromHistory;
		}

		// Counts copies already in this offer plus earlier picks from history.
		return drawn >= d.maxQuantity ? 0 : d.RarityWeight;
	}
}
