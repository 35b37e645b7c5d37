using System;
using System.Collections.Generic;
using System.Linq;

namespace LanleVo.CardKit;

/// <summary>How a card is realized in the game.</summary>
public enum CardKind
{
	/// <summary>
	/// A game modifier. The card rides on one of the official game modifiers, which costs it the
	/// official name, description and thumbnail, so those must all come from the card.
	/// </summary>
	GameModifier,

	/// <summary>
	/// A trap. The card's <see cref="Card.Asset"/> is built on one of the game's prop-like traps,
	/// whose prefab supplies the colliders and spawn logic.
	/// </summary>
	Trap,
}

/// <summary>
/// One card. Build it with an object initializer and pass it to <see cref="CardKitApi.Register"/>.
///
/// A card provides <see cref="OnApply"/> and/or <see cref="OnSpawn"/>:
/// <code>
/// CardKitApi.Register(new Card
/// {
///     Guid        = "8b6f4a4e-0a55-4b2d-9a9d-7f0c3d5e1a21",
///     Name        = "Mud Patch",
///     Description = "Slippery ground; cars lose grip and traction.",
///     Kind        = CardKind.Trap,
///     ThumbnailPng = CardKitApi.EmbeddedPng("thumb.png"),
///     OnApply      = ctx => { /* set the ground surface to slippery */ },
/// });
/// </code>
/// </summary>
public sealed class Card
{
	/// <summary>A valid Guid; identifies the card and fixes its place in the deck order.</summary>
	public string Guid;

	public string Name;
	public string Description;
	public CardKind Kind;
	public CardRarity Rarity;

	/// <summary>
	/// Optional name of the game card (asset or prefab name) carrying this card.
	/// When missing or not found, a carrier is picked.
	/// </summary>
	public string Carrier;

	/// <summary>PNG shown as the card's thumbnail; where the carrier has full card art, it replaces that too.</summary>
	public byte[] ThumbnailPng;

	/// <summary>Optional PNG used as the normal map of the full card art; omit it to use a flat grey.</summary>
	public byte[] FullArtNormalPng;

	/// <summary>Host only, when the trap fires; context.Obstacle is the spawned object. May be null.</summary>
	public Action<CardContext> OnApply;

	/// <summary>Everyone, when the card's object is spawned on the network. May be null.</summary>
	public Action<Obstacles.Obstacle, CardContext> OnSpawn;

	/// <summary>The game's declaration of the card; filled in when the deck is built. Null until then.</summary>
	public Obstacles.ObstacleDescription Asset { get; internal set; }

	/// <summary>Passed to the game's maximum quantity; ignored when the rarity is Off.</summary>
	public int MaxQuantity = -1;
}

/// <summary>What a card does with, or to, a point in the world.</summary>
public sealed class CardContext
{
	public Card Card { get; internal set; }

	/// <summary>The player who placed the object; null when that player is gone.</summary>
	public Player.PlayerData Owner { get; internal set; }

	/// <summary>Everyone in the race.</summary>
	public IReadOnlyList<Player.PlayerData> Players { get; internal set; }

	/// <summary>True on the host.</summary>
	public bool IsServer { get; internal set; }

	/// <summary>The object being processed.</summary>
	public Obstacles.Obstacle Obstacle { get; internal set; }
}

public static class CardKitApi
{
	private static readonly List<Card> Cards = new List<Card>();

	/// <summary>The registered cards in their canonical order; the same order for everyone.</summary>
	public static IReadOnlyList<Card> All => Ordered;

	/// <summary>
	/// Adds a card to the game for the rest of the session. Register before the level loads,
	/// ideally from Awake; later cards join on the next level load.
	/// </summary>
	public static void Register(Card card)
	{
		// Checks run before anything is stored, so a rejected card leaves the registry unchanged.
		if (card == null)
			throw new ArgumentNullException(nameof(card));
		if (!System.Guid.TryParse(card.Guid, out _))
			throw new ArgumentException($"Card '{card.Name}' needs a valid Guid.");
		if (string.IsNullOrEmpty(card.Name))
			throw new ArgumentException("Card needs a Name.");
		// A modifier card with neither callback would do nothing, because its carrier's own effect
		// is never applied to it.
		if (card.Kind == CardKind.GameModifier
			&& card.OnApply == null
			&& card.OnSpawn == null)
			throw new ArgumentException($"Modifier card '{card.Name}' needs OnApply.");
		// Guids are compared ignoring case because the deck order sorts on the lower-cased Guid;
		// two Guids differing only in case would collide.
		if (Cards.Any(c => string.Equals(c.Guid, card.Guid, StringComparison.OrdinalIgnoreCase)))
			throw new ArgumentException($"Card Guid {card.Guid} is registered twice.");

		// A built order means a deck already exists, so this card only appears on the next level
		// load.
		if (_ordered != null)
			CardKitPlugin.Log.LogWarning($"Card '{card.Name}' registered after the deck was built; it joins on the next level load.");
		Cards.Add(card);
		// Dropping the cached order makes the next read re-sort, which can shift the slot of every
		// card.
		_ordered = null;
	}

	/// <summary>Bytes of an embedded png; file name matched case insensitively against the assembly's resources.</summary>
	public static byte[] EmbeddedPng(string fileName)
	{
		// Resources are looked up in the mod that calls this method, not in CardKit.
		var assembly = System.Reflection.Assembly.GetCallingAssembly();
		// Matching is by suffix, so "thumb.png" also matches "bigthumb.png"; the first match wins.
		var name = assembly.GetManifestResourceNames()
			.FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
		// Null here leaves the card without a thumbnail rather than failing registration.
		if (name == null)
			return null;
		using var stream = assembly.GetManifestResourceStream(name);
		using var memory = new System.IO.MemoryStream();
		stream.CopyTo(memory);
		return memory.ToArray();
	}

	/// <summary>The Player that owns an object, from Obstacle.playerInfosIndex; null if unknown or gone.</summary>
	public static Player.PlayerData FindPlayer(int playerIndex)
	{
		var players = Game.GameManager.Players;
		if (players == null)
			return null;
		foreach (var p in players)
		{
			// Null entries are skipped; the first player with a matching index wins.
			if (p != null && p.playerIndex.Value == playerIndex)
				return p;
		}
		return null;
	}

	/// <summary>
	/// The order is the slot number sent over the network. Sorting the lower-cased Guid ordinally
	/// gives every client the same order, but only if all clients register the same cards.
	/// </summary>
	internal static Card[] Ordered => _ordered ?? (_ordered = Cards.OrderBy(c => c.Guid.ToLowerInvariant(), StringComparer.Ordinal).ToArray());
	private static Card[] _ordered;

	internal static int SlotOf(Obstacles.ObstacleDescription d)
	{
		if (d == null)
			return -1;
		var ordered = Ordered;
		for (var i = 0; i < ordered.Length; i++)
		{
			// The description is matched by reference, so only the instance made in
			// CreateDescription has a slot.
			if (ordered[i].Asset == d)
				return i;
		}
		return -1;
	}

	/// <summary>
	/// Any slot outside the registered range yields null, including the -1 from SlotOf.
	/// </summary>
	internal static Card At(int slot)
		=> slot < 0 || slot >= Ordered.Length ? null : Ordered[slot];

	internal static void BuildDeck(Obstacles.ObstacleManager manager)
	{
		var original = manager.allowedObstacleDescriptions;
		if (original == null)
			return;

		// The catalog is logged before cards are added, so it lists only the game's own cards.
		CardKitPlugin.LogCatalogOnce(original);
		var list = original.ToList();
		var added = 0;
		foreach (var card in Ordered)
		{
			// The asset is created once and reused on later level loads; a failed creation is
			// retried each load.
			if (card.Asset == null)
				card.Asset = CreateDescription(card, original);
			// Contains skips a card already present, so calling this again on the same manager
			// adds nothing twice.
			if (card.Asset == null || list.Contains(card.Asset))
				continue;
			list.Add(card.Asset);
			added++;
		}
		// With nothing added, the game's array is left untouched.
		if (added == 0)
			return;

		manager.allowedObstacleDescriptions = list.ToArray();
		CardKitPlugin.Log.LogInfo($"Deck: {added} CardKit card(s) added, {list.Count} cards in total.");
	}

	private static Obstacles.ObstacleDescription CreateDescription(Card card, Obstacles.ObstacleDescription[] catalog)
	{
		var carrier = FindCarrier(card, catalog);
		if (carrier == null)
		{
			CardKitPlugin.Log.LogError($"No carrier for '{card.Name}' ({card.Kind}); card not added.");
			return null;
		}

		// The card is a copy of the carrier, so it keeps the carrier's prefab, type and any field
		// not overwritten below.
		var d = UnityEngine.Object.Instantiate(carrier);
		// Only letters and digits are kept; "Mud Patch!" becomes "CardKit_MudPatch".
		d.name = "CardKit_" + new string(card.Name.Where(char.IsLetterOrDigit).ToArray());
		d.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
		// The id comes from the card's Guid, so every client gives this copy the same id.
		d.id = new Utils.SerializableGuid(new System.Guid(card.Guid));

		if (card.Rarity == CardRarity.Off)
		{
			// With rarity Off, maxQuantity 0 stops the card spawning and the carrier's rarity is
			// kept.
			d.maxQuantity = 0;
		}
		else
		{
			d.rarity = (Obstacles.ObstacleDescription.ObstacleRarity)card.Rarity;
			d.maxQuantity = card.MaxQuantity;
		}

		// Card text is keyed on these LocalizedString objects; TextPatch returns it in place of
		// the game's lookup.
		CardText.Register(d.displayName, card.Name);
		CardText.Register(d.description, card.Description ?? "");

		if (card.ThumbnailPng != null)
		{
			// A PNG that fails to load keeps the carrier's thumbnail and full card art.
			var texture = LoadPng(card.ThumbnailPng);
			if (texture != null)
			{
				d.thumbnail = texture;
				// Where the carrier has full card art, the thumbnail replaces it.
				if (carrier.overrideBackGroundMaterialTexture != null)
				{
					// The sprite spans the whole texture with a centered pivot at 100 pixels per
					// unit.
					var sprite = UnityEngine.Sprite.Create(texture,
						new UnityEngine.Rect(0, 0, texture.width, texture.height),
						new UnityEngine.Vector2(0.5f, 0.5f), 100f);
					sprite.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
					d.overrideBackGroundMaterialTexture = sprite;
					d.overrideBackGroundMaterialNormalMap =
						(card.FullArtNormalPng != null ? LoadPng(card.FullArtNormalPng) : null) ?? FlatNormalMap();
				}
			}
		}

		// The hook is set up per prefab type of the carrier, not per card.
		if (card.Kind == CardKind.GameModifier)
			ModifierHook.Ensure(carrier.prefab.GetType());

		CardKitPlugin.Log.LogInfo($"Card '{card.Name}' ({card.Kind}, {card.Rarity}) carried by '{carrier.name}'.");
		return d;
	}

	private static UnityEngine.Texture2D _flat;

	private static UnityEngine.Texture2D LoadPng(byte[] png)
	{
		// The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's size.
		var texture = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
		if (!UnityEngine.ImageConversion.LoadImage(texture, png))
			return null;
		// Keeps the texture alive when Unity unloads unused assets.
		texture.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
		return texture;
	}

	/// <summary>
	/// One shared 4x4 texture of grey 40/40/40 serves every card without its own normal map.
	/// </summary>
	private static UnityEngine.Texture2D FlatNormalMap()
	{
		if (_flat != null)
			return _flat;
		_flat = new UnityEngine.Texture2D(4, 4, UnityEngine.TextureFormat.RGBA32, false);
		_flat.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
		var pixels = new UnityEngine.Color32[16];
		for (var i = 0; i < pixels.Length; i++)
			pixels[i] = new UnityEngine.Color32(40, 40, 40, 255);
		_flat.SetPixels32(pixels);
		_flat.Apply();
		return _flat;
	}

	private static Obstacles.ObstacleDescription FindCarrier(Card card, Obstacles.ObstacleDescription[] catalog)
	{
		if (!string.IsNullOrEmpty(card.Carrier))
		{
			// A name can match either the prefab or the asset.
			var named = catalog.FirstOrDefault(d => d != null && d.prefab != null
				&& (d.prefab.name == card.Carrier || d.name == card.Carrier));
			if (named != null)
				return named;
			CardKitPlugin.Log.LogWarning($"Carrier '{card.Carrier}' for '{card.Name}' not found; picking one.");
		}

		// Without a match, every trap card shares the first prop-like trap, and every modifier the
		// first official modifier.
		if (card.Kind != CardKind.GameModifier)
			return catalog.FirstOrDefault(IsPropCarrier);
		return catalog.FirstOrDefault(d => d != null && d.prefab != null
			&& d.type == Obstacles.ObstacleType.GameModifier
			&& d.prefab is Obstacles.ObstacleGameModifiers.ObstacleGameModifier);
	}

	private static bool IsPropCarrier(Obstacles.ObstacleDescription d)
	{
		if (d == null || d.prefab == null
			|| d.type != Obstacles.ObstacleType.Trap || d.bodyBodyType != Obstacles.ObstacleBodyType.None)
			return false;
		// Only the plain Obstacle type qualifies; subclasses carry their own behavior.
		if (d.prefab.GetType() != typeof(Obstacles.Obstacle))
			return false;
		// Prop-like only: no animated parts, score zone or speed camera, but at least one solid collider.
		var parts = d.prefab.gameObject;
		if (parts.GetComponentsInChildren<Obstacles.NetworkAnimatedTransformation>(true).Length > 0)
			return false;
		if (parts.GetComponentsInChildren<Obstacles.ScorePointZone>(true).Length > 0
			|| parts.GetComponentsInChildren<Obstacles.SpeedCamera>(true).Length > 0)
			return false;
		// Trigger-only prefabs are rejected, since the trap needs something solid.
		return parts.GetComponentsInChildren<UnityEngine.Collider>(true).Any(c => !c.isTrigger);
	}
}
