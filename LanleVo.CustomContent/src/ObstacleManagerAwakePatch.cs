using HarmonyLib;
using Obstacles;

namespace LanleVo.CustomContent;

/// Once the obstacle manager has awoken, collect materials from the vanilla
/// cards and register the custom ones.
[HarmonyPatch(typeof(ObstacleManager), "Awake")]
internal static class ObstacleManagerAwakePatch
{
	/// <summary>
	/// Runs first so cards are registered before other mods' Awake postfixes look at the pool.
	/// </summary>
	[HarmonyPriority(Priority.First)]
	private static void Postfix(ObstacleManager __instance)
	{
		// A second manager whose Awake runs while another instance is current is ignored, so cards
		// register only once.
		if (ObstacleManager.instance != __instance)
		{
			return;
		}

		try
		{
			if (CardConfig.VerboseLog.Value)
			{
				CatalogDump.Log(__instance);
			}

			MaterialLibrary.Collect(__instance.allowedObstacleDescriptions);
			CardRegistry.Register(__instance);
		}
		catch (System.Exception e)
		{
			Plugin.Log.LogError($"CustomCards: registration failed: {e}");
		}
	}
}
