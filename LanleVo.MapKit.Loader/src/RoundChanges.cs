/*
 * Applies per-race map changes declared by KitRoundChange components. Build collects them once,
 * resolves surface targets, records each tile's starting surface and applies race 1. Update then
 * polls the race number and calls Apply when it changes. Apply rebuilds every entry's state from
 * the race number alone, so returning to an earlier race undoes later changes.
 */
using System.Collections.Generic;
using Game;
using Game.Levels;
using Player;
using LanleVo.MapKit.SDK;
using UnityEngine;
using World;

namespace LanleVo.MapKit.Loader
{
    /// Map changes between races: pieces shown or hidden from a given race
    /// on, tiles changing surface, and the sea rising each race.
    internal sealed class RoundChanges : MonoBehaviour
    {
        /// <summary>
        /// For Surface changes, pairs each tile with the surface it had at build time (null without
        /// a SurfaceInfo). Applied tracks whether the swap is in effect.
        /// </summary>
        private sealed class Entry
        {
            public KitRoundChange Change;
            public Surface Surface;
            public List<(LevelTileObject tile, Surface owner)> Tiles;
            public bool Applied;
        }

        private readonly List<Entry> _entries = new List<Entry>();
        private int _shown = -1;
        private Transform _sea;
        /// <summary>
        /// Sea height at build time. Rises are added to this base rather than to the current
        /// height, so repeated applies do not stack.
        /// </summary>
        private float _seaBase;
        private float _next;

        public static int Build(GameObject mapGo, LevelDefinition def)
        {
            // Includes inactive objects, so changes sitting on hidden pieces are still found.
            KitRoundChange[] changes = mapGo.GetComponentsInChildren<KitRoundChange>(true);
            if (changes.Length == 0)
                return 0;
            RoundChanges behaviour = mapGo.AddComponent<RoundChanges>();
            if (def.fogPlane != null)
            {
                behaviour._sea = def.fogPlane.transform;
                behaviour._seaBase = behaviour._sea.position.y;
            }
            foreach (KitRoundChange change in changes)
            {
                Entry entry = new Entry { Change = change };
                if (change.kind == KitRoundChangeKind.Surface)
                {
                    entry.Surface = MapBuilder.FindSurface(change.surface);
                    // A surface with no material cannot be swapped in, so the entry is dropped and
                    // never reaches _entries.
                    if (entry.Surface == null || entry.Surface.effects == null
                        || entry.Surface.effects.material == null)
                    {
                        LoaderPlugin.Log.LogWarning(
                            $"Race change '{change.name}': unknown surface '{change.surface}'; skipped.");
                        continue;
                    }
                    entry.Tiles = new List<(LevelTileObject, Surface)>();
                    foreach (LevelTileObject tile in change.GetComponentsInChildren<LevelTileObject>(true))
                    {
                        SurfaceInfo info = tile.GetComponent<SurfaceInfo>();
                        entry.Tiles.Add((tile, info != null ? info.surface : null));
                    }
                }
                behaviour._entries.Add(entry);
            }
            // Sets the starting state: a Show piece with fromRace 3 is hidden from load.
            behaviour.Apply(1);
            return behaviour._entries.Count;
        }

        private void Update()
        {
            // Unscaled time keeps the four-per-second poll running when the time scale is zero.
            if (Time.unscaledTime < _next)
                return;
            _next = Time.unscaledTime + 0.25f;
            int race = RaceClock.Race();
            if (race != _shown)
                Apply(race);
        }

        private void Apply(int race)
        {
            _shown = race;
            float seaRise = 0f;
            foreach (Entry entry in _entries)
            {
                KitRoundChange change = entry.Change;
                if (change == null)
                    continue;
                // With fromRace 3, race 2 gives false and race 3 gives true.
                bool shown = race >= change.fromRace;
                switch (change.kind)
                {
                    case KitRoundChangeKind.Show:
                        change.gameObject.SetActive(shown);
                        break;
                    case KitRoundChangeKind.Hide:
                        change.gameObject.SetActive(!shown);
                        break;
                    case KitRoundChangeKind.Surface:
                        // Tiles are only touched when the state flips. Turning off restores each
                        // tile's recorded surface.
                        if (shown == entry.Applied)
                            break;
                        entry.Applied = shown;
                        foreach ((LevelTileObject tile, Surface original) in entry.Tiles)
                        {
                            Surface live = shown ? entry.Surface : original;
                            if (tile != null && live != null && live.effects != null
                                && live.effects.material != null)
                                StockPieces.SwapSurfaceLocal(tile, live, false);
                        }
                        break;
                    case KitRoundChangeKind.RaiseSea:
                        // With risePerRace 2, fromRace 2 and maxRise 5, races 2, 3 and 4 give 2, 4
                        // and 5 m. Several RaiseSea entries add together.
                        if (shown)
                            seaRise += Mathf.Min(change.maxRise,
                                change.risePerRace * (race - change.fromRace + 1));
                        break;
                }
            }
            if (_sea != null)
            {
                Vector3 at = _sea.position;
                _sea.position = new Vector3(at.x, _seaBase + seaRise, at.z);
            }
            LoaderPlugin.Log.LogInfo(
                $"Race {race}: map changes applied{(seaRise > 0f ? $", sea +{seaRise:0.#} m" : "")}.");
        }
    }
}
