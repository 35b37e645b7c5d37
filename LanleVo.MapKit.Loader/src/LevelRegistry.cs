using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.Levels;
using UnityEngine;
using World;

namespace LanleVo.MapKit.Loader;

/// <summary>
///     Adds custom maps to the level pool by copying a stock level's record per map.
/// </summary>
internal static class LevelRegistry {
	/// <summary>
	/// Keyed by the copied Level object, so a level only has seasons after RefreshSurfaceCounts has
	/// run for its map.
	/// </summary>
	private static readonly Dictionary<Level, List<Surface>> Seasons = [];
	/// <summary>
	/// Filled once, keeping the first stock level's material for each surface; later levels never
	/// replace an entry.
	/// </summary>
	private static readonly Dictionary<Surface, Material> StockPreviewMaterials = [];
	private static readonly Dictionary<KitMapEntry, Renderer> PreviewRenderers = [];
	/// <summary>
	/// One tinted copy per surface, shared by every map that shows that surface, so repeated
	/// refreshes create no new materials.
	/// </summary>
	private static readonly Dictionary<Surface, Material> Tinted = [];
	private static bool _collected;

	/// <summary>
	/// Adds n to the running count for s, treating a missing key as 0; e.g. an existing 3 plus n =
	/// 2 stores 5.
	/// </summary>
	internal static void AddCount(Dictionary<Surface, int> d, Surface s, int n) {
		d.TryGetValue(s, out int c);
		d[s] = c + n;
	}

	/// <summary>
	///     Registers every enabled map. Idempotent.
	/// </summary>
	public static void Inject(LevelManager levelManager) {
		// A missing manager, level array or map list leaves the pool untouched.
		if (levelManager == null || levelManager.levels == null || MapCatalog.Maps.Count == 0)
			return;

		// Works on a copy and writes it back only when something was added, so a repeat call
		// changes nothing.
		List<Level> levels = new(levelManager.levels);
		int added = 0;

		foreach (KitMapEntry map in MapCatalog.Maps) {
			if (map.Prefab == null)
				continue;

			// A map keeps the Level made on the first call, so later calls reuse it rather than
			// copying the host again.
			if (map.Level == null) {
				Level host = FindHost(levels, map.Host);

				if (host == null) {
					LoaderPlugin.Log.LogError($"{map}: no stock level to host it.");
					continue;
				}

				try {
					map.Level = CreateLevel(map, host);
				}
				catch (Exception e) {
					LoaderPlugin.Log.LogError($"{map}: could not register: {e}");
					continue;
				}

				LoaderPlugin.Log.LogInfo($"Registered {map} on host level '{host.name}' (scene '{host.sceneName}').");
			}

			// Guards against adding the same Level twice when the manager already holds it.
			if (!levels.Contains(map.Level)) {
				levels.Add(map.Level);
				added++;
			}
		}

		if (added > 0)
			levelManager.levels = levels.ToArray();
	}

	/// <summary>
	///     Fills each map's surface counts, seasons, biome surface and preview colours from the loaded surfaces.
	/// </summary>
	public static void RefreshSurfaceCounts(Func<Surface, bool> hasTheme) {
		Surface[] all = SurfaceManager.instance != null ? SurfaceManager.instance.surfaces : null;

		if (all == null)
			return;

		CollectPreviewMaterials(all);

		foreach (KitMapEntry map in MapCatalog.Maps) {
			if (map.Level == null || map.TileCount <= 0)
				continue;

			// Falls back to the default surface when the host level gave no dominant surface.
			Surface host = map.HostSurface != null ? map.HostSurface : SurfaceManager.DefaultSurface;

			if (host == null)
				continue;

			// Border tiles are the host's concrete surround; the road tiles are solid surface of the listed name.
			Surface concrete = FindSurface(all, "Concrete") ?? host;

			Dictionary<Surface, int> shown = new();
			Dictionary<Surface, int> forBiome = new();

			foreach (KeyValuePair<string, int> road in map.RoadTiles) {
				// An empty name, or one matching no surface, counts as the host surface.
				Surface s = road.Key != "" ? FindSurface(all, road.Key) ?? host : host;
				AddCount(shown, s, road.Value);
				AddCount(forBiome, s, road.Value);
			}

			// Border tiles appear as concrete in the shown counts but count as host surface when
			// picking the biome.
			AddCount(shown, concrete, map.BorderTiles);
			AddCount(forBiome, host, map.BorderTiles);

			// Seasons in the map's order. A set with fewer than two surfaces is not seasonal.
			List<Surface> seasonOrder = [];

			foreach (string name in map.SurfaceOrder) {
				Surface s = name != "" ? FindSurface(all, name) ?? host : host;

				if (!IsIgnoredForLook(s) && !seasonOrder.Contains(s))
					seasonOrder.Add(s);
			}

			// Non-seasonal maps store an empty list, which SeasonsOf returns to callers.
			Seasons[map.Level] = map.Seasonal && seasonOrder.Count >= 2 ? seasonOrder : [];

			// Seasonal surfaces come first in map order, then every other loaded surface once,
			// each with its shown count or 0.
			map.Level.surfaceTileCount = Seasons[map.Level]
				.Concat(all.Where(s => s != null && !Seasons[map.Level].Contains(s)))
				.Select(s => new Level.SurfaceCount(s, shown.TryGetValue(s, out int c) ? c : 0)).ToList();

			// biomeSurface is the dominant themed surface, never asphalt or concrete; otherwise asphalt or the host.
			Surface biome = null;
			// A surface needs more than 4 tiles to become the biome; ties keep the
			// first one seen.
			int most = 4;

			foreach (KeyValuePair<Surface, int> e in forBiome) {
				if (e.Value > most && !IsIgnoredForLook(e.Key) && hasTheme(e.Key)) {
					most = e.Value;
					biome = e.Key;
				}
			}

			Surface asphalt = FindSurface(all, "Asphalt");
			// Falls back to asphalt, then host, but only if the theme callback accepts it;
			// otherwise biomeSurface is null.
			map.Level.biomeSurface = biome ?? (asphalt != null && hasTheme(asphalt) ? asphalt : hasTheme(host) ? host : null);

			ColourPreview(map, all, host, concrete);
		}
	}

	/// <summary>
	///     The turn-order surfaces of a loader <paramref name="level" />: its seasons in the year's order, or empty when
	///     the level is not seasonal, so a caller can keep a single-surface level's subscene untouched.
	/// </summary>
	public static List<Surface> SeasonsOf(Level level) =>
		level != null && Seasons.TryGetValue(level, out List<Surface> seasons) ? seasons : [];

	/// <summary>
	///     Whether a surface is asphalt or concrete, which never counts as the map's look.
	/// </summary>
	private static bool IsIgnoredForLook(Surface s) =>
		s.name.IndexOf("Asphalt", StringComparison.OrdinalIgnoreCase) >= 0 ||
		s.name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0;

	/// <summary>
	///     Resolves a surface by its name, falling back to a substring match.
	/// </summary>
	private static Surface FindSurface(Surface[] all, string name) =>
		Array.Find(all, x => x != null && string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)) ??
		Array.Find(all, x => x != null && x.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);

	/// <summary>
	///     Records each stock level-select preview's material per surface, from the first stock <see cref="Level" /> that
	///     carries one.
	/// </summary>
	private static void CollectPreviewMaterials(Surface[] all) {
		// Runs once per session; a manager that is not ready yet leaves _collected false so a
		// later call can retry.
		if (_collected || LevelManager.instance == null || LevelManager.instance.levels == null)
			return;

		_collected = true;
		List<string> inconsistent = [];

		foreach (Level host in LevelManager.instance.levels) {
			// Kit maps are skipped so their own tinted materials are never recorded as stock.
			if (host == null || host.previewMeshes == null || MapCatalog.FromLevel(host) != null)
				continue;

			foreach (Level.LevelPreviewMesh preview in host.previewMeshes) {
				Material[] mats = preview.renderer != null ? preview.renderer.sharedMaterials : null;

				if (mats == null || preview.surfaces == null)
					continue;

				// A material array that doesn't line up with its surfaces can't be matched one-to-one.
				if (mats.Length != preview.surfaces.Length) {
					inconsistent.Add($"{host.name} ({mats.Length} materials, {preview.surfaces.Length} surfaces)");

					continue;
				}

				for (int i = 0; i < mats.Length; i++)
					if (preview.surfaces[i] != null && mats[i] != null && !StockPreviewMaterials.ContainsKey(preview.surfaces[i]))
						StockPreviewMaterials[preview.surfaces[i]] = mats[i];
			}
		}

		LoaderPlugin.Log.LogInfo("Level-select preview materials: " + (StockPreviewMaterials.Count == 0
			? "none found"
			: string.Join(", ", StockPreviewMaterials.Select(e => $"{e.Key.name} = {e.Value.name}"))) +
		                         (inconsistent.Count > 0 ? "; skipped " + string.Join(", ", inconsistent) : "") + ".");
	}

	/// <summary>
	///     Gives a map's level-select preview its own renderer, each sub-mesh coloured by the surface its group names.
	/// </summary>
	private static void ColourPreview(KitMapEntry map, Surface[] all, Surface host, Surface concrete) {
		// Each sub-mesh needs exactly one group name, otherwise the preview is left as the host's.
		if (map.PreviewMesh == null || map.PreviewGroups.Count != map.PreviewMesh.subMeshCount)
			return;

		Level.LevelPreviewMesh[] meshes = map.Level.previewMeshes;

		// Read before any early return so the host renderer's materials can seed the tinted
		// copies.
		Material[] hostMats = meshes != null && meshes.Length > 0 && meshes[0].renderer != null
			? meshes[0].renderer.sharedMaterials
			: null;

		// A map already given its own live renderer is not rebuilt on later refreshes.
		if (PreviewRenderers.TryGetValue(map, out Renderer first) && first != null)
			return;

		Surface[] surfaces = new Surface[map.PreviewGroups.Count];
		Material[] materials = new Material[surfaces.Length];

		for (int i = 0; i < surfaces.Length; i++) {
			string group = map.PreviewGroups[i];

			surfaces[i] = group == "border"
				? concrete
				: group.StartsWith("surface ")
					? FindSurface(all, group.Substring("surface ".Length)) ?? host
					: host;

			materials[i] = PreviewMaterial(surfaces[i], hostMats, group == "border");
		}

		// Any surface without a usable material leaves the whole preview as the host's.
		if (materials.Any(m => m == null))
			return;

		GameObject child = new("MapKitPreview_" + map.Id) {
			hideFlags = HideFlags.HideAndDontSave
		};

		// Inactive and hidden, and kept across scene loads, so it only serves as a material holder
		// for the preview.
		child.SetActive(false);
		UnityEngine.Object.DontDestroyOnLoad(child);

		MeshRenderer renderer = child.AddComponent<MeshRenderer>();
		renderer.materials = materials;
		PreviewRenderers[map] = renderer;
		map.Level.previewMeshes = [new Level.LevelPreviewMesh(map.PreviewMesh, renderer, surfaces)];
	}

	/// <summary>
	///     The material a face painted by <paramref name="surface" /> displays with: the stock preview's material when one
	///     was recorded, else a copy of the host's road (or border) material tinted with the surface's colour.
	/// </summary>
	private static Material PreviewMaterial(Surface surface, Material[] hostMats, bool border) {
		if (surface == null)
			return null;

		if (StockPreviewMaterials.TryGetValue(surface, out Material stock))
			return stock;

		if (hostMats == null || hostMats.Length == 0)
			return null;

		// The border uses the host's second material when there is one, roads use the first.
		Material road = border && hostMats.Length > 1 ? hostMats[1] : hostMats[0];

		if (Tinted.TryGetValue(surface, out Material shared) && shared != null)
			return shared;

		Material material = UnityEngine.Object.Instantiate(road);
		material.name = "MapKitPreview_" + surface.name;

		// Surfaces without effects are tinted grey.
		Color colour = surface.effects != null ? surface.effects.mainColor : Color.gray;

		// Sets whichever colour property the shader exposes, covering both common property names.
		if (material.HasProperty("_BaseColor"))
			material.SetColor("_BaseColor", colour);

		if (material.HasProperty("_Color"))
			material.SetColor("_Color", colour);

		return Tinted[surface] = material;
	}

	/// <summary>
	///     The host level a map's copy is based on: the stock level matching <paramref name="wanted" />, else the first
	///     stock level.
	/// </summary>
	private static Level FindHost(List<Level> levels, string wanted) {
		Level firstStock = null;

		foreach (Level l in levels) {
			if (l == null || MapCatalog.FromLevel(l) != null || string.IsNullOrEmpty(l.sceneName))
				continue;

			// Remembers the first stock level that has a scene, used when wanted is empty or
			// unmatched.
			firstStock ??= l;

			if (string.IsNullOrEmpty(wanted))
				continue;

			// A match on the level name, object name or scene name, ignoring case, selects this
			// host.
			if (Matches(l.name, wanted) || Matches(((UnityEngine.Object)l).name, wanted) || Matches(l.sceneName, wanted))
				return l;
		}

		if (!string.IsNullOrEmpty(wanted) && firstStock != null)
			LoaderPlugin.Log.LogWarning($"Host level '{wanted}' not found; using '{firstStock.name}'.");

		return firstStock;
	}

	/// <summary>
	///     The stock level named by a host name, against any level list. Kit maps are skipped.
	/// </summary>
	internal static Level FindStockLevel(IEnumerable<Level> levels, string wanted) {
		foreach (Level l in levels) {
			if (l == null || MapCatalog.FromLevel(l) != null || string.IsNullOrEmpty(l.sceneName))
				continue;

			if (Matches(l.name, wanted) || Matches(((UnityEngine.Object)l).name, wanted) || Matches(l.sceneName, wanted))
				return l;
		}

		return null;
	}

	private static bool Matches(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	private static Level CreateLevel(KitMapEntry map, Level host) {
		Level level = UnityEngine.Object.Instantiate(host);
		level.hideFlags = HideFlags.DontUnloadUnusedAsset;
		((UnityEngine.Object)level).name = map.Name;
		level.name = map.Name;
		// Difficulty is held to 1..5; e.g. 7 becomes 5, 0 becomes 1.
		level.difficulty = Mathf.Clamp(map.Difficulty, 1, 5);

		// inGameStats is copied out, changed and assigned back so the edit reaches the level.
		Level.LevelInGameStats stats = level.inGameStats;

		stats.isReversible = map.Reversible;

		level.inGameStats = stats;

		// The copy gets no ghost unlockable content.
		level.ghostUnlockableContent = default;

		map.HostSceneName = host.sceneName;

		if (host.surfaceTileCount != null) {
			int best = 0;

			foreach (Level.SurfaceCount sc in host.surfaceTileCount)
				if (sc.surface != null && sc.surface.name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) < 0 && sc.count > best) {
					best = sc.count;
					map.HostSurface = sc.surface;
				}
		}

		// Selection screen art.
		Texture2D thumbnail = LoadTexture(map.ThumbnailFile);

		if (thumbnail != null)
			level.thumbnailImage = thumbnail;

		Texture2D preview = LoadTexture(map.PreviewFile);

		if (preview != null)
			level.previewImage = preview;

		// The kit mesh's sub-meshes are merged into one when the host renderer has fewer materials than it has sub-meshes.
		Level.LevelPreviewMesh[] sourceMesh = host.previewMeshes;

		if (map.PreviewMesh != null && sourceMesh is { Length: > 0 } && sourceMesh[0].renderer != null) {
			Mesh mesh = map.PreviewMesh;

			// Extra sub-meshes would have no material on the shared host renderer.
			if (mesh.subMeshCount > sourceMesh[0].renderer.sharedMaterials.Length)
				mesh = MergeSubmeshes(mesh);

			level.previewMeshes = [new Level.LevelPreviewMesh(mesh, sourceMesh[0].renderer, sourceMesh[0].surfaces)];
		}

		return level;
	}

	private static Texture2D LoadTexture(string path) {
		if (path == null)
			return null;

		// A 2x2 placeholder that LoadImage resizes to the file's size.
		Texture2D tex = new(2, 2, TextureFormat.RGBA32, false);

		if (ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) {
			tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
			return tex;
		}

		// Failed images are destroyed so no empty texture is left behind.
		UnityEngine.Object.Destroy(tex);
		LoaderPlugin.Log.LogWarning($"Could not read image {path}.");

		return null;
	}

	private static Mesh MergeSubmeshes(Mesh mesh) {
		List<int> all = [];

		for (int s = 0; s < mesh.subMeshCount; s++)
			all.AddRange(mesh.GetTriangles(s));

		// Works on a copy so the map's own mesh keeps its sub-meshes for ColourPreview.
		Mesh merged = UnityEngine.Object.Instantiate(mesh);
		merged.subMeshCount = 1;
		merged.SetTriangles(all, 0);
		merged.hideFlags = HideFlags.DontUnloadUnusedAsset;

		return merged;
	}
}
