// Stand-in for the game's levels: Level (a stock level's card), LevelManager (the list, the loaded level, surface swaps) and LevelDefinition (a level scene's tiles, checkpoints, lines, biomes and fog).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Obstacles;
using Player;
using Sounds;
using UnityEngine;
using World;

namespace Game.Levels
{
    public class Level : ScriptableObject
    {
        [Serializable]
        public class SurfaceCount
        {
            public Surface surface;
            public int count;

            public SurfaceCount(Surface surface, int count)
            {
                this.surface = surface;
                this.count = count;
            }
        }

        [Serializable]
        public class LevelPreviewMesh
        {
            public Mesh mesh;
            public Renderer renderer;
            public Surface[] surfaces;

            public LevelPreviewMesh(Mesh mesh, Renderer renderer, Surface[] surfaces)
            {
                this.mesh = mesh;
                this.renderer = renderer;
                this.surfaces = surfaces;
            }
        }

        [Serializable]
        public struct LevelInGameStats
        {
            public bool isReversible;
        }

        public string sceneName;
        public int difficulty = 1;
        public LevelInGameStats inGameStats;
        public UnlockableContent.UnlockableContent ghostUnlockableContent;
        public Texture2D thumbnailImage, previewImage;
        public LevelPreviewMesh[] previewMeshes = new LevelPreviewMesh[0];
        public List<SurfaceCount> surfaceTileCount = new List<SurfaceCount>();
        public Surface biomeSurface;
    }

    public class LevelManager : MonoBehaviour
    {
        public static LevelManager instance;
        public Level[] levels = new Level[0];
        public LevelDefinition levelDefinition;
        public Level currentLevel;
        public PlayerGhostUtils.PlayerGhost ghost;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            instance = this;
        }

        // The loaded level's definition becomes the current one; the players start from its checkpoints and spawn.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitLevel(LevelDefinition definition)
        {
            levelDefinition = definition;
            foreach (var p in GameManager.Players)
            {
                p.ClearCheckpoints();
                if (GameManager.instance) GameManager.instance.PlacePlayerAtSpawn(p, true);
            }
            if (GameManager.instance) GameManager.instance.SetState(GameManager.GameState.FreeRoam);
            MusicManager.PlayAmbiance(definition.CurrentBiome, 2f);
        }

        // Gives a tile another surface: its SurfaceInfo and the surface material on its renderers.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SwapSurfaceLocal(LevelTileObject tile, Surface surface, bool updateEnvironment)
        {
            if (!tile || !surface) return;
            var info = tile.SurfaceInfo;
            var old = info ? info.surface : null;
            if (info) info.surface = surface;
            if (surface.effects?.material)
                foreach (var r in tile.Renderers ?? new MeshRenderer[0])
                    if (r) r.sharedMaterials = r.sharedMaterials.Select(m => m != null && (m == old?.effects?.material || SurfaceManager.IsSwappableMaterial(m)) ? surface.effects.material : m).ToArray();
            if (updateEnvironment && instance && instance.levelDefinition) instance.levelDefinition.UpdateEnvironments();
        }
    }

    public class LevelDefinition : MonoBehaviour
    {
        public List<LevelTileObject> tiles = new List<LevelTileObject>();
        public List<CheckPoint> checkpoints = new List<CheckPoint>();
        public List<ScorePointZone> scorePointZones = new List<ScorePointZone>();
        public List<SpeedCamera> speedCameras = new List<SpeedCamera>();
        public List<Obstacle> inSceneObstacles = new List<Obstacle>();
        public List<GameObject> reflectionProbes = new List<GameObject>();
        public List<LevelEnvironmentBiome> environmentBiomes = new List<LevelEnvironmentBiome>();
        public List<GameObject> environmentBiomeVisuals = new List<GameObject>();
        public List<Surface> surfaceToIgnoreDuringCount = new List<Surface>();
        public StartLine startLine;
        public FinishLine finishLine;
        public EndGamePlatform endGamePlatform;
        public Transform environmentVisualRoot;
        public MeshRenderer fogPlane;
        public LevelLighting levelLighting;
        public LevelEnvironmentBiome CurrentBiome { get; private set; }
        private Dictionary<Surface, (LevelEnvironmentBiome, GameObject)> _environmentBiomes = new Dictionary<Surface, (LevelEnvironmentBiome, GameObject)>();
        [SerializeField] private Transform _rushModeEnvironmentBiome;
        private Surface _maxSurfaceTileCount;

        internal void SetRushModeVisuals(Transform visuals) => _rushModeEnvironmentBiome = visuals;

        // Gathers the scene's tiles, maps each biome to its surface, shows the biome of the most common surface.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()
        {
            tiles = FindObjectsOfType<LevelTileObject>().Where(t => t.gameObject.scene == gameObject.scene).ToList();
            _environmentBiomes.Clear();
            for (int i = 0; i < environmentBiomes.Count; i++)
                if (environmentBiomes[i] && environmentBiomes[i].matchingSurface)
                    _environmentBiomes[environmentBiomes[i].matchingSurface] = (environmentBiomes[i], i < environmentBiomeVisuals.Count ? environmentBiomeVisuals[i] : null);
            UpdateEnvironments();
            LevelManager.instance.InitLevel(this);
        }

        // The surface most tiles use, ignoring surfaceToIgnoreDuringCount.
        private void CountTilesSurfaces()
        {
            _maxSurfaceTileCount = tiles.Where(t => t && t.SurfaceInfo && t.SurfaceInfo.surface && !surfaceToIgnoreDuringCount.Contains(t.SurfaceInfo.surface))
                .GroupBy(t => t.SurfaceInfo.surface).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateEnvironments()
        {
            CountTilesSurfaces();
            SwapEnvironment(_maxSurfaceTileCount);
        }

        public void SwapEnvironment(Surface surface)
        {
            if (surface && _environmentBiomes.TryGetValue(surface, out var biome)) SwapEnvironment(biome.Item1, biome.Item2);
        }

        // Shows the target biome's visuals, hides the others, and sets the fog.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwapEnvironment(LevelEnvironmentBiome target, GameObject visuals)
        {
            CurrentBiome = target;
            foreach (var (_, go) in _environmentBiomes.Values) if (go) go.SetActive(go == visuals);
            RenderSettings.fogStartDistance = target.fogStartDistance;
            RenderSettings.fogEndDistance = target.fogEndDistance;
        }

        public void RegisterCheckPoint(CheckPoint checkPoint)
        {
            if (checkpoints.Contains(checkPoint)) return;
            checkPoint.index = checkpoints.Count;
            checkpoints.Add(checkPoint);
            foreach (var p in GameManager.Players) p.passedCheckPoints.Add(0ul);
        }

        public void UnRegisterCheckPoint(CheckPoint checkPoint)
        {
            int i = checkpoints.IndexOf(checkPoint);
            if (i < 0) return;
            checkpoints.RemoveAt(i);
            foreach (var p in GameManager.Players) if (i < p.passedCheckPoints.Count) p.passedCheckPoints.RemoveAt(i);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetCheckPoints()
        {
            foreach (var c in checkpoints) if (c) c.Reset();
            foreach (var p in GameManager.Players) p.ClearCheckpoints();
        }
    }
}
