/*
 * Sets up the loader at startup: it finds the maps, applies the Harmony patches from this
 * assembly, hooks scene loads, then loads the bundles and adds the maps to the level list.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
using Game.Levels;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace LanleVo.MapKit.Loader;

[BepInPlugin(Guid, "Slip & Skid - Map Kit Loader", Version)]
public sealed class LoaderPlugin : BaseUnityPlugin {
	public const string Guid = "lanlevo.mapkit.loader";
	public const string Version = "1.3.0";

	internal static ManualLogSource Log;

	private void Awake() {
		// Assigned before anything else because other classes log through it.
		Log = Logger;

		MapCatalog.Discover();

		Harmony harmony = new(Guid);

		// Each type is patched on its own, so one failing patch is logged and the others still
		// apply.
		foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(LoaderPlugin).Assembly))
			try {
				harmony.CreateClassProcessor(t).Patch();
			}
			catch (Exception e) {
				Log.LogError($"Patch {t.Name} failed: {e.Message}");
			}


		SceneManager.sceneLoaded += MapBuilder.OnSceneLoaded;

		StartCoroutine(Startup());
	}

	private IEnumerator Startup() {
		yield return MapCatalog.LoadBundles();

		// This runs after the bundles load because Inject skips any map whose Prefab is still
		// null.
		if (LevelManager.instance != null)
			LevelRegistry.Inject(LevelManager.instance);

		Log.LogInfo($"Map Kit Loader ready: {MapCatalog.Maps.Count} map(s).");
	}
}
