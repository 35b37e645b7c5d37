using BepInEx.Configuration;
using Obstacles;
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.CustomContent;

/// A card built from script on top of a borrowed vanilla card.
internal abstract class CustomObstacle
{
	public abstract string Id { get; }
	public abstract Guid Guid { get; }

	protected abstract CardRarity DefaultRarity { get; }
	public abstract string DisplayName { get; }
	public abstract string Description { get; }

	internal abstract void Build(Obstacle obstacle, CarrierParts carrier);

	/// <summary>
	/// Defaults to "&lt;Id&gt;.png", so renaming Id also renames the expected thumbnail file.
	/// </summary>
	public virtual string ThumbnailFile => Id + ".png";
	public virtual string FullArtFile => null;

	/// Carrier used when `Carrier` is left empty.
	public virtual string DefaultCarrier => null;

	/// The partner this card belongs to, if any.
	public virtual string PartnerId => null;

	/// Defined normally, just not in the unlockable pool.
	public virtual bool IsPartnerOnly => false;

	/// Stays registered, but leaves the pools.
	public virtual bool IsRetired => false;

	/// Whether the card may be offered in a draft.
	internal bool IsDraftable => !IsPartnerOnly && !IsRetired;

	/// Keep the vanilla visuals around the custom behaviour.
	public virtual bool KeepCarrier => false;

	/// Host only.
	internal ConfigEntry<CardRarity> Rarity { get; private set; }
	internal ConfigEntry<string> Carrier { get; private set; }

	protected string Section => "Card." + Id;

	internal virtual void BindConfig(ConfigFile config)
	{
		if (!IsRetired)
		{
			Rarity = config.Bind(Section, "Rarity", DefaultRarity,
				"How often the card is offered when a Good Cards card is drawn. Off keeps it " +
				"registered but never rolled. Host only.");
		}

		// Bound even for retired cards, so a card whose rarity has gone still keeps its carrier
		// setting; Rarity stays null for retired cards.
		Carrier = config.Bind(Section, "Carrier", DefaultCarrier ?? "",
			"Asset name of the vanilla card to borrow (see the Catalog lines in the log). " +
			"Empty picks one automatically.");
	}

	/// Cards that can be borrowed: plain vanilla card bodies with a solid collider,
	/// no animated transformations and none of the unsafe networked parts below.
	internal virtual bool IsCarrierCandidate(ObstacleDescription d)
	{
		// Only exact Obstacle prefabs qualify: a subclass would bring behaviour that stripping
		// components doesn't remove.
		if (d.type != ObstacleType.CARD || d.bodyBodyType != ObstacleBodyType.NORMAL ||
			d.prefab == null || d.prefab.GetType() != typeof(Obstacle))
		{
			return false;
		}

		var go = d.prefab.gameObject;
		// Inactive children are searched too, since a disabled part can still be enabled on the
		// network later.
		return !go.GetComponentsInChildren<NetworkBehaviour>(true).Any(
					n => UnsafeNetworkParts.Contains(n.GetType())) &&
			   go.GetComponentsInChildren<NetworkAnimatedTransformation>(true).Length == 0 &&
			   go.GetComponentsInChildren<Collider>(true).Any(c => !c.isTrigger);
	}

	/// Networked parts that rule a card out as a carrier.
	private static readonly Type[] UnsafeNetworkParts =
	{
		typeof(ScorePointZone),
		typeof(SpeedCamera),
	};
}
