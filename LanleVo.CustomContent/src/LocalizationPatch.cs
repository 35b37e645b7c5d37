using HarmonyLib;
using System;
using UnityEngine.Localization;

namespace LanleVo.CustomContent;

/// Serves custom card text through the vanilla localized-string lookup; strings
/// CardText doesn't know go through unchanged.
[HarmonyPatch(typeof(LocalizedString), nameof(LocalizedString.GetLocalizedString), new Type[0])]
internal static class LocalizationPatch
{
	private static bool Prefix(LocalizedString __instance, ref string __result)
	{
		try
		{
			if (!CardText.TryGet(__instance, out var text))
			{
				// Returning true leaves __result to the original lookup.
				return true;
			}

			// Reads the config on every lookup, so it must be bound before any localized text is
			// asked for.
			if (CardConfig.VerboseLog.Value)
			{
				CardText.LogVanillaOnce();
			}

			__result = text;
			return false;
		}
		catch (Exception e)
		{
			Guard.Report("CardText", e);
			return true;
		}
	}
}
