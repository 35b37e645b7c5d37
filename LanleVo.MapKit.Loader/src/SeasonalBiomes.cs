using System;
using System.Reflection;
using HarmonyLib;
using Game;
using Game.Levels;
using Player;
using LanleVo.MapKit.SDK;
using Sounds;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using World;

namespace LanleVo.MapKit.Loader
{
    /// Swaps the level's environment and ambiance to the seasonal biome whose
    /// surface the watched car stands on, once it has stayed there for a
    /// moment, and puts the level's own environment back when the game
    /// leaves the states where seasons apply.
    internal sealed class SeasonalBiomes : MonoBehaviour
    {
        internal static SeasonalBiomes Instance { get; private set; }
        internal static Surface Current { get; private set; }

        /// <summary>
        /// The game's swap methods are non-public, so they are looked up once and called by
        /// reflection.
        /// </summary>
        private static readonly MethodInfo SwapToSurface = AccessTools.Method(
            typeof(LevelDefinition), "SwapEnvironment", new[] { typeof(Surface) });
        private static readonly MethodInfo UpdateEnvironments = AccessTools.Method(
            typeof(LevelDefinition), "UpdateEnvironments");
        private const float Hold = 0.4f;
        private const float Interval = 0.1f;

        private Surface _candidate;
        private float _candidateSince;
        private float _next;

        private void OnEnable() => Instance = this;

        private void OnDisable()
        {
            if (Instance == this) Instance = null;
            // Current is cleared so a later instance starts from the level's own biome.
            Current = null;
        }

        /// Reapplies the current season after the level rebuilt its
        /// environments; skipped while nothing is swapped or in finish mode.
        internal static void Reapply(LevelDefinition def)
        {
            if (Instance == null || Current == null)
                return;
            GameManager game = GameManager.instance;
            if (game != null && game.networkVariables != null
                && game.networkVariables.isInFinishMode.Value)
                return;
            // Runs after UpdateEnvironments rebuilt the level's own biome, so the season is put
            // back on top.
            SwapToSurface.Invoke(def, new object[] { Current });
        }


        private void Update()
        {
            if (Time.unscaledTime < _next)
                return;
            // Checked every 0.1 s on unscaled time, so a paused or slowed game still updates.
            _next = Time.unscaledTime + Interval;

            LevelDefinition def = LevelManager.instance != null
                ? LevelManager.instance.levelDefinition
                : null;
            GameManager game = GameManager.instance;
            if (def == null || game == null || game.networkVariables == null)
                return;

            GameManager.GameState state = game.networkVariables.state.Value;
            // Seasons apply in two game states only, never in finish mode
            // and never in split screen.
            if (!(state == GameManager.GameState.FreeRoam
                    || state == GameManager.GameState.LeaderboardAndOpponentCredits)
                || game.networkVariables.isInFinishMode.Value
                || GameManager.splitScreenCount > 1)
            {
                // Leave only when something is swapped, so the level is not rebuilt on every tick.
                if (Current != null)
                    Leave(def);
                return;
            }

            PlayerData local = LocalPlayer();
            // A spectator's surface is the watched car's, not their own.
            PlayerData watched = local != null && local.IsSpectating
                ? local.GetCurrentSpectator()
                : null;
            // Watching yourself counts as your own car.
            Surface surface = watched != null && watched != local
                ? SeasonUnder(watched, own: false)
                : (local != null ? SeasonUnder(local, own: true) : null);
            if (!IsSeason(def, surface))
            {
                // Clearing the candidate means returning to the same surface restarts the hold
                // timer.
                _candidate = null;
                return;
            }
            if (surface != _candidate)
            {
                _candidate = surface;
                _candidateSince = Time.unscaledTime;
                return;
            }
            // The same surface must be seen for 0.4 s in a row before it swaps, so brief contact
            // with another tile does not flicker the scenery.
            if (surface == Current || Time.unscaledTime - _candidateSince < Hold)
                return;
            Enter(def, surface);
        }

        /// The surface under a car. A kit road that names a season wins; a
        /// road piece that is not a tile answers with its parent's road.
        /// Otherwise an own car reports its current surface, any other car
        /// the surface of the collider below it. With nothing below, only an
        /// own car answers, with its current surface.
        private static Surface SeasonUnder(PlayerData player, bool own)
        {
            Transform car = player.controller != null ? player.controller.car : null;
            if (car == null)
                return null;
            // Cast from 1 m above the car, 6 m down, on layer mask 1 only, ignoring triggers.
            if (!Physics.Raycast(car.position + Vector3.up * 1f,
                    -Vector3.up, out RaycastHit hit, 6f, 1,
                    QueryTriggerInteraction.Ignore))
            {
                // Another car over empty space reports nothing rather than its own state, which is
                // only trusted for the local car.
                if (!own) return null;
                return player.controller.CurrentSurface;
            }
            KitRoad road = hit.collider.GetComponent<KitRoad>();
            if (road != null && road.kind != KitRoadKind.Road && road.transform.parent != null)
                road = road.transform.parent.GetComponent<KitRoad>() ?? road;
            if (road != null && !string.IsNullOrEmpty(road.season))
            {
                if (SurfaceNamed(road.season) is Surface kit)
                    return kit;
            }

            // An own car without a named season uses its controller's surface rather than the hit
            // collider.
            if (own) return player.controller.CurrentSurface;
            SurfaceInfo tile = hit.collider.GetComponent<SurfaceInfo>();
            return tile != null ? tile.surface : null;
        }
        private static Surface SurfaceNamed(string name)
        {
            Surface[] surfaces = SurfaceManager.instance != null
                ? SurfaceManager.instance.surfaces : null;
            if (surfaces == null) return null;
            // An exact name match, ignoring case, wins; otherwise the first surface whose name
            // contains the given name.
            return Array.Find(surfaces, s => s != null
                && string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase))
                ?? Array.Find(surfaces, s => s != null
                    && s.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static PlayerData LocalPlayer()
        {
            if (GameManager.Players == null) return null;
            foreach (PlayerData player in GameManager.Players)
            {
                if (player != null && player.IsOwner && player.LocalIndex == 0)
                    return player;
            }
            return null;
        }


        private static bool IsSeason(LevelDefinition def, Surface surface)
        {
            if (surface == null)
                return false;
            // Surfaces the level excludes from counting never trigger a season.
            if (def.surfaceToIgnoreDuringCount != null)
            {
                foreach (Surface ignored in def.surfaceToIgnoreDuringCount)
                {
                    if (ignored == surface)
                        return false;
                }
            }
            if (def.environmentBiomes == null)
                return false;
            foreach (LevelEnvironmentBiome biome in def.environmentBiomes)
            {
                if (biome != null && biome.matchingSurface == surface)
                    return true;
            }
            return false;
        }

        private static void Enter(LevelDefinition def, Surface surface)
        {
            Current = surface;
            SwapToSurface.Invoke(def, new object[] { surface });
            if (def.CurrentBiome != null)
                MusicManager.PlayAmbiance(def.CurrentBiome, 2f);
            LoaderPlugin.Log.LogInfo($"Seasons: {surface.name} ({def.CurrentBiome?.name}).");
        }

        private static void Leave(LevelDefinition def)
        {
            Current = null;
            // Lets the level pick its own biome again; the reapply patch sees Current null and
            // does nothing.
            UpdateEnvironments.Invoke(def, null);
            LoaderPlugin.Log.LogInfo($"Seasons: back to the level's biome ({def.CurrentBiome?.name}).");
        }
    }

    /// Keeps the season swapped in when the level rebuilds its environments.
    [HarmonyPatch(typeof(LevelDefinition), "UpdateEnvironments")]
    internal static class SeasonalBiomesReapplyPatch
    {
        static void Postfix(LevelDefinition __instance)
            => SeasonalBiomes.Reapply(__instance);
    }
}
