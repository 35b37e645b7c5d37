using System;
using System.IO;
using BepInEx.Configuration;
using Eccentric;
using Environments;
using Newtonsoft.Json;
using Obstacles;
using UnityEngine;
using Zones;

namespace LanleVo.CustomContent;

// Config.
// Force a card (a custom id, e.g. "BumperPillar") into the next draft as slot 0; "*" fills every slot
// with custom cards for testing. The other slots above 0 are filled with what really rolled.
internal static class CardConfig
{
	internal static ConfigEntry<string> ForceCard;
	internal static ConfigEntry<int> ForceAffixIndex;
	internal static ConfigEntry<bool> DebugKeys;
	internal static ConfigEntry<bool> VerboseLog;
	// How often a draft slot becomes a Good Cards card instead of a vanilla/other-mod one, entirely on the host.
	// The per-card Rarity decides which Good Cards card it becomes; this decides whether the slot is ours at all.
	internal static ConfigEntry<float> CustomCardChance;

	internal static void Bind(ConfigFile config)
	{
		CustomCardChance = config.Bind("Draft", "CustomCardChance", 0.2f, new ConfigDescription(
			"Host only. Chance that each draft card is a Good Cards card (0.2 = about one in five); the rest come from the vanilla pool and any other card mods. The per-card Rarity settings still decide which Good Cards card it is. 0 = never, 1 = always.",
			new AcceptableValueRange<float>(0.0f, 1.0f)));
		DebugKeys = config.Bind("Debug", "EnableDebugKeys", false,
			"F6: spawn a flat test arena above the map and drive onto it. F7 (host): spawn every custom obstacle ahead of you.");
		VerboseLog = config.Bind("Debug", "VerboseLog", false,
			"Log the whole vanilla card catalog, materials and zone settings at startup (for modding).");
		ForceCard = config.Bind("Debug", "ForceCard", "",
			"Host only. A custom card id (e.g. BumperPillar) forces it into draft slot 0. * fills every slot with custom cards; a comma-separated list (e.g. LongRoad,CurvedRoad) fills every slot from just those. Empty = normal rolls.");
		ForceAffixIndex = config.Bind("Debug", "ForceAffixIndex", 0,
			"Affix for the forced card: 0 = none, otherwise an index into ObstacleAffixManager's list.");

		// Per-card settings are bound after the draft and debug entries, in this same file.
		CardRegistry.BindConfig(config);
	}

}
// A custom obstacle loaded from a .json file in the obstacles folder: its node tree is built onto the obstacle,
// and the scatter/surface extras are applied too.
internal sealed class DataObstacle : CustomObstacle
{
	private static readonly string Folder =
		Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "obstacles");

	private readonly string _id;
	private readonly ObstacleData _data;

	public DataObstacle(string id, string guid, bool retired = false)
	{
		_id = id;
		// Throws FormatException on a malformed guid, so a bad id stops construction before the
		// data is loaded.
		Guid = new Guid(guid);
		IsRetired = retired;
		// Load returns null on a missing or unreadable file; every member below falls back for a
		// null `_data`, and Build then does nothing.
		_data = Load(id);
	}

	public override string Id => _id;
	public override Guid Guid { get; }
	public override string DisplayName => _data?.name ?? _id;
	public override string Description => _data?.description ?? "<color=#E0204A>Missing data file.</color>";
	public override string ThumbnailFile => Path.Combine("obstacles", _id + ".png");
	public override string FullArtFile => _data is { fullArt: true } ? Path.Combine("obstacles", _id + "_card.png") : null;
	public override string PartnerId => _data?.partner;
	public override bool IsPartnerOnly => _data is { partnerOnly: true };
	public override bool IsRetired { get; }
	public override string DefaultCarrier => _data?.carrier;
	public override bool KeepCarrier => _data is { keepCarrier: true };

	protected override CardRarity DefaultRarity =>
		_data == null || !Enum.TryParse(_data.rarity, true, out CardRarity rarity) ? CardRarity.Common : rarity;

	internal override void Build(Obstacle obstacle, CarrierParts carrier)
	{
		if (_data == null)
		{
			return;
		}

		if (!string.IsNullOrEmpty(_data.scatter) && obstacle is ObstacleScatter scatter)
		{
			ObstacleDescription target = CardRegistry.DescriptionOf(_data.scatter);
			if (target)
			{
				scatter.obstacleToScatter = target;
			}

			// The count is applied even when the scatter target isn't found, leaving the existing
			// target in place.
			scatter.count = _data.scatterCount;
		}

		if (_data.surface == "reverse" && obstacle is ObstacleSurfaceSwap swap && ReverseSurface.Instance)
		{
			swap.surfaceToSwapTo = ReverseSurface.Instance;
		}

		// Reads `nodes` without a null check, so a file that parses but leaves `nodes` null throws
		// here.
		if (_data.nodes.Count > 0)
		{
			DataObstacleBuilder.Build(_id, _data, obstacle, carrier);
		}
	}

	private static ObstacleData Load(string id)
	{
		string path = Path.Combine(Folder, id + ".json");
		try
		{
			if (!File.Exists(path))
			{
				Plugin.Log.LogError($"DataObstacle: {path} not found");
				return null;
			}

			ObstacleData data = JsonConvert.DeserializeObject<ObstacleData>(File.ReadAllText(path));
			// A file containing only "null" deserialises to null; this line then throws and the
			// catch logs it and returns null.
			Plugin.Log.LogInfo($"DataObstacle: loaded {id} ({data.nodes.Count} nodes)");
			return data;
		}
		catch (Exception ex)
		{
			Plugin.Log.LogError($"DataObstacle: couldn't read {path}: {ex.Message}");
			return null;
		}
	}
}
