/*
 * Hooks the game through Harmony so registered cards enter the deck and behave at runtime. The
 * active manager's Awake builds the deck; spawning a card's asset packs its slot into the object's
 * affix index, which travels with the object, and on network spawn each peer decodes it, tags the
 * object and runs OnSpawn. Affixes, localized text and menu labels are then redirected to the
 * card's own values.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace LanleVo.CardKit;

[BepInPlugin(Guid, "Slip & Skid - CardKit", Version)]
public sealed class CardKitPlugin : BepInEx.Unity.Mono.BaseUnityPlugin
{
	public const string Guid = "lanlevo.cardkit";
	public const string Version = "1.1.0";

	internal static ManualLogSource Log;
	internal static Harmony Harmony;

	/// <summary>
	/// Log is set first because the patch-failure handler and all the patches write to it. Each
	/// type is patched on its own, so one patch that fails to apply is logged and the rest still go
	/// in.
	/// </summary>
	private void Awake()
	{
		Log = Logger;
		Harmony = new Harmony(Guid);
		foreach (var type in AccessTools.GetTypesFromAssembly(typeof(CardKitPlugin).Assembly))
		{
			try
			{
				Harmony.CreateClassProcessor(type).Patch();
			}
			catch (Exception ex)
			{
				Log.LogError($"Patch {type.Name} failed: {ex.Message}");
			}
		}
		Log.LogInfo("CardKit ready.");
	}

	internal static void LogCatalogOnce(Obstacles.ObstacleDescription[] catalog)
	{
		// The flag is static, so the catalog is logged once per session however many managers
		// build a deck.
		if (_catalogLogged)
			return;
		_catalogLogged = true;
		Log.LogInfo("Catalog (asset / prefab / type / body / rarity): "
			+ string.Join("; ", catalog.Where(d => d != null).Select(d =>
				$"{d.name}/{(d.prefab != null ? d.prefab.name : "-")}/{d.type}/{d.bodyBodyType}/{d.rarity}")));
	}

	private static bool _catalogLogged;
}

// ----- Deck -----

[HarmonyPatch(typeof(Obstacles.ObstacleManager), "Awake")]
internal static class DeckPatch
{
	private static void Postfix(Obstacles.ObstacleManager __instance)
	{
		// Only the active manager gets the deck.
		if (Obstacles.ObstacleManager.instance != __instance)
			return;
		// A failure is caught and logged so the manager's own Awake still completes.
		try
		{
			CardKitApi.BuildDeck(__instance);
		}
		catch (Exception ex)
		{
			CardKitPlugin.Log.LogError($"Building the deck failed: {ex}");
		}
	}
}

// ----- Spawn: mark the affix index with the card's slot, keep the real affix -----

[HarmonyPatch(typeof(Obstacles.ObstacleDescription), nameof(Obstacles.ObstacleDescription.Spawn),
	typeof(Player.PlayerData), typeof(UnityEngine.Vector3), typeof(UnityEngine.Quaternion), typeof(UnityEngine.Vector3), typeof(bool), typeof(int))]
internal static class SpawnMarkPatch
{
	private static void Prefix(Obstacles.ObstacleDescription __instance, ref int affixIndex)
	{
		// SlotOf gives -1 for any description that is not a card's asset, so ordinary spawns keep
		// their affix index.
		var slot = CardKitApi.SlotOf(__instance);
		if (slot >= 0)
			affixIndex = CardMarker.Encode(slot, affixIndex);
	}
}

[HarmonyPatch(typeof(Obstacles.Obstacle), nameof(Obstacles.Obstacle.OnNetworkSpawn))]
internal static class SpawnBuildPatch
{
	private static void Postfix(Obstacles.Obstacle __instance)
	{
		// The tag stops OnSpawn running twice for an object already handled.
		if (__instance == null || __instance.GetComponent<CardKitTag>() != null)
			return;

		if (!CardMarker.TryDecode(__instance.affixIndex.Value, out var slot, out _))
			return;
		var card = CardKitApi.At(slot);
		// The slot indexes the Guid-sorted order, so it names the same card only when every peer
		// registered the same cards.
		if (card == null)
		{
			CardKitPlugin.Log.LogWarning($"Unknown CardKit card #{slot}. Does everyone have the same card mods and versions?");
			return;
		}

		__instance.gameObject.AddComponent<CardKitTag>().Slot = slot;
		if (card.OnSpawn == null)
			return;
		try
		{
			card.OnSpawn(__instance, CardRuntime.Context(card, __instance));
		}
		catch (Exception ex)
		{
			CardKitPlugin.Log.LogError($"Card '{card.Name}' OnSpawn failed: {ex}");
		}
	}
}

// ----- Affix: apply the real affix of a marked object -----

[HarmonyPatch(typeof(Obstacles.Obstacle), nameof(Obstacles.Obstacle.ApplyAffix))]
internal static class AffixPatch
{
	// For marked objects, only the affix kept in the low digits is applied.
	private static bool Prefix(Obstacles.Obstacle __instance)
	{
		if (!CardMarker.TryDecode(__instance.affixIndex.Value, out _, out var pick))
			return true;
		// A kept index of 0, which Encode also stores for any index outside 0–99, applies no
		// affix; returning false keeps the game from reading the encoded negative number as an
		// affix.
		if (pick > 0)
		{
			var affix = Obstacles.ObstacleAffixes.ObstacleAffixManager.GetAffixByIndex(pick);
			if (affix != null && affix.IsValid && affix.callbacks != null)
				affix.callbacks.Apply(__instance);
		}
		return false;
	}
}

// ----- Text: registered card names and descriptions -----

[HarmonyPatch(typeof(UnityEngine.Localization.LocalizedString), nameof(UnityEngine.Localization.LocalizedString.GetLocalizedString), new Type[] { })]
internal static class TextPatch
{
	private static bool Prefix(UnityEngine.Localization.LocalizedString __instance, ref string __result)
	{
		// Only strings registered for card assets are answered; any other falls through to the
		// game's lookup.
		if (!CardText.TryGet(__instance, out var card))
			return true;
		__result = card;
		return false;
	}
}

// ----- Menus: names on the boards and on the pick cards -----

[HarmonyPatch(typeof(Menus.UI.ObstacleSelectionElement), nameof(Menus.UI.ObstacleSelectionElement.Init))]
internal static class CardUiPatch
{
	private static void Postfix(Menus.UI.ObstacleSelectionElement __instance, Obstacles.ObstacleDescription obstacleDescription)
	{
		// For a non-card description SlotOf gives -1 and At gives null, so the game's labels stay.
		var card = CardKitApi.At(CardKitApi.SlotOf(obstacleDescription));
		if (card == null)
			return;
		if (__instance.nameLabel != null)
			__instance.nameLabel.text = card.Name;
		if (__instance.descriptionLabel != null)
			__instance.descriptionLabel.text = card.Description ?? "";
	}
}
