/*
 * Carries a card's identity on spawned objects and supplies its text and context. CardMarker packs
 * a card slot and the real affix pick into one negative integer stored as the object's affix
 * index; CardKitTag keeps the decoded slot on the object; CardRuntime resolves the card from
 * either and builds the CardContext handed to callbacks. CardText holds the names and descriptions
 * returned for the cards' localized strings.
 */
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;
using Obstacles;
using Obstacles.ObstacleGameModifiers;
using Utils;

namespace LanleVo.CardKit;

/// <summary>Puts a card into the number that travels with the object, keeping the real pick so it cannot be lost.</summary>
internal static class CardMarker
{
	private const int Base = 1_000;
	private const int AffixSlots = 100;
	private const int SlotOffset = 1_000_000;

	/// <summary>
	/// Example: slot 2 with affix 5 gives -(1000 + 1_000_002 * 100 + 5) = -100_001_205.
	/// </summary>
	public static int Encode(int slot, int affixIndex)
		=> -(Base + (SlotOffset + slot) * AffixSlots
			+ (affixIndex >= 0 && affixIndex < AffixSlots ? affixIndex : 0));

	public static bool TryDecode(int value, out int slot, out int affixIndex)
	{
		slot = -1;
		affixIndex = 0;
		// Anything above -100_001_000, including every non-negative affix index, is not a mark.
		// For -100_001_205, n is 100_000_205, giving slot 2 and affix 5.
		if (value > -Base - SlotOffset * AffixSlots)
			return false;
		var n = -value - Base;
		slot = n / AffixSlots - SlotOffset;
		affixIndex = n % AffixSlots;
		return slot >= 0;
	}
}

/// <summary>Texts for the cards' localized strings, keyed by reference.</summary>
internal static class CardText
{
	/// <summary>
	/// Keys compare by object identity, so only the exact LocalizedString instances registered on a
	/// card's asset match.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<UnityEngine.Localization.LocalizedString, string> Texts
		= new System.Collections.Generic.Dictionary<UnityEngine.Localization.LocalizedString, string>(new ByReference());

	public static void Register(UnityEngine.Localization.LocalizedString key, string text)
	{
		if (key != null)
			Texts[key] = text;
	}

	public static bool TryGet(UnityEngine.Localization.LocalizedString key, out string text)
		=> Texts.TryGetValue(key, out text);

	private sealed class ByReference : System.Collections.Generic.IEqualityComparer<UnityEngine.Localization.LocalizedString>
	{
		public bool Equals(UnityEngine.Localization.LocalizedString a, UnityEngine.Localization.LocalizedString b)
			=> ReferenceEquals(a, b);
		public int GetHashCode(UnityEngine.Localization.LocalizedString s)
			=> RuntimeHelpers.GetHashCode(s);
	}
}

internal sealed class CardKitTag : MonoBehaviour
{
	public int Slot = -1;
}

internal static class CardRuntime
{
	public static Card CardOf(Obstacle obstacle, out int slot)
	{
		slot = -1;
		if (obstacle == null || obstacle.affixIndex == null)
			return null;

		// A tagged object gives its slot directly; an untagged one falls back to decoding its
		// affix index.
		var tag = obstacle.GetComponent<CardKitTag>();
		if (tag != null)
		{
			slot = tag.Slot;
			return CardKitApi.At(slot);
		}

		if (!CardMarker.TryDecode(obstacle.affixIndex.Value, out slot, out _))
			return null;
		return CardKitApi.At(slot);
	}

	/// <summary>
	/// Players falls back to an empty list and IsServer to false when the game has no player list
	/// or network manager.
	/// </summary>
	public static CardContext Context(Card card, Obstacle obstacle)
		=> new CardContext
		{
			Card = card,
			Obstacle = obstacle,
			Owner = obstacle != null && obstacle.playerInfosIndex != null
				? CardKitApi.FindPlayer(obstacle.playerInfosIndex.Value) : null,
			Players = (System.Collections.Generic.IReadOnlyList<Player.PlayerData>)Game.GameManager.Players
				?? System.Array.Empty<Player.PlayerData>(),
			IsServer = Unity.Netcode.NetworkManager.Singleton != null
				&& Unity.Netcode.NetworkManager.Singleton.IsServer,
		};
}
