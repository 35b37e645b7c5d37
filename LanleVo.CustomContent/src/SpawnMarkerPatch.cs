using HarmonyLib;
using Obstacles;
using Player;
using System;
using UnityEngine;

namespace LanleVo.CustomContent;

/// A custom card spawns as the card it borrows. Its slot and pair key ride on
/// the affix index, so the spawned instance can be recognised as the custom card.
[HarmonyPatch(typeof(ObstacleDescription), nameof(ObstacleDescription.Spawn),
	new Type[] { typeof(PlayerData), typeof(Vector3), typeof(Quaternion), typeof(Vector3), typeof(bool), typeof(int) })]
internal static class SpawnMarkerPatch
{
	private static void Prefix(ObstacleDescription __instance, ref int affixIndex)
	{
		try
		{
			var slot = CardRegistry.SlotOf(__instance);
			if (slot < 0)
			{
				return;
			}

			// Unwraps an already-encoded index first, so spawning twice doesn't nest markers.
			if (SpawnMarker.TryDecode(affixIndex, out _, out var inner))
			{
				affixIndex = inner;
			}

			// The pair key is chosen at spawn time and travels with the affix index to every
			// client.
			var pairKey = ToiletPairing.PairKeyForSpawn(CardRegistry.Get(slot));
			affixIndex = SpawnMarker.Encode(slot, affixIndex, pairKey);
		}
		catch (Exception e)
		{
			Guard.Report("SpawnMarker", e);
		}
	}
}
