// Stand-in only (no such type in the game): builds the game's scenes in code: the main menu (with the persistent managers and the game's UI), the stock levels, and the players' objects.
using System.Collections.Generic;
using System.Linq;
using CameraUtils;
using Effects;
using Game.Levels;
using Menus;
using Menus.UI;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using Sounds;
using Sounds.SplitScreenAudio;
using TMPro;
using UI;
using UI.ScoreBoard;
using UI.TabsSystem.Tabs;
using UI.UnlockableContentGrid;
using UI.VectorGraphics;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Utils.Networking;
using World;
using Zones;

namespace Game
{
    public static class Scenes
    {
        static readonly Color[] Palette = { Color.red, Color.blue, Color.green, Color.yellow, Color.magenta, Color.cyan, new Color(1f, 0.5f, 0f), Color.white };

        public static void Register()
        {
            Catalogue.Build();
            SceneBuilders.Register("MainMenu", BuildMainMenu);
            foreach (var level in Catalogue.StockLevels) SceneBuilders.Register(level.scene, () => BuildLevel(level));
        }

        static GameObject Go(string name, Transform parent = null, Vector3 position = default)
        {
            var go = new GameObject(name);
            if (parent) go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            return go;
        }

        static T Ui<T>(string name, Transform parent) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<T>() is { } existing && existing ? existing : go.AddComponent<T>();
        }

        static TextMeshProUGUI Text(string name, Transform parent, string text = "")
        {
            var t = Ui<TextMeshProUGUI>(name, parent);
            t.text = text;
            return t;
        }

        // The managers that live for the whole session and the game's overlay UI; made once, by the first main menu.
        static void BuildManagers()
        {
            var root = Go("GameManager");
            Object.DontDestroyOnLoad(root);
            root.AddComponent<NetworkObject>();
            var gm = root.AddComponent<GameManager>();
            gm.networkVariables = root.AddComponent<GameManagerNetworkVariables>();
            root.AddComponent<PlayerManager>();
            root.AddComponent<SceneManager>();
            root.AddComponent<LevelManager>().levels = Catalogue.Levels.ToArray();
            var surfaces = root.AddComponent<SurfaceManager>();
            surfaces.surfaces = Catalogue.Surfaces.Values.ToArray();
            surfaces.defaultSurface = Catalogue.Surfaces["Asphalt"];
            root.AddComponent<ObstacleAffixManager>().affixes = Catalogue.Affixes.ToList();
            root.AddComponent<CameraManager>();
            root.AddComponent<MusicManager>();
            root.AddComponent<SplitScreenAudioManager>().temporaryAudioPlayerPrefab = SceneBuilders.Asset(() =>
            {
                var player = Go("TemporaryAudioPlayer").AddComponent<SplitScreenAudioPlayer>();
                for (int i = 0; i < 2; i++)
                {
                    var s = Go("Source" + i, player.transform).AddComponent<SplitScreenAudioSource>();
                    s.source = s.gameObject.AddComponent<AudioSource>();
                    s.source.playOnAwake = false;
                    player.sources.Add(s);
                }
                return player;
            });

            var ui = Ui<Canvas>("GameUI", root.transform);
            var board = ui.gameObject.AddComponent<ScoreBoardMenu>();
            board.root = Ui<RectTransform>("ScoreBoard", ui.transform).gameObject;
            board.layout = board.root.AddComponent<FloatingLayout>();
            // Four rows, as many as the base game has players (a mod for more players brings more).
            var rows = new List<PlayerScoreElement>();
            for (int i = 0; i < 4; i++)
            {
                var row = Ui<PlayerScoreElement>("PlayerScore" + i, board.root.transform);
                row.labelsHolder = Ui<VerticalLayoutGroup>("Labels", row.transform).GetComponent<RectTransform>();
                row.checkPointIndicatorsHolder = Ui<RectTransform>("CheckPoints", row.transform);
                row.scoreLabel = Text("Score", row.transform, "0");
                row.playerScoreIndicator = Ui<PlayerScoreIndicator>("Indicator", row.transform);
                row.playerScoreIndicator.scoreLabel = Text("Score", row.playerScoreIndicator.transform, "0");
                // The floating labels cover the whole row, the checkpoint indicators a strip along its bottom.
                ((RectTransform)row.transform).sizeDelta = new Vector2(600f, 80f);
                row.labelsHolder.anchorMin = row.checkPointIndicatorsHolder.anchorMin = Vector2.zero;
                row.labelsHolder.anchorMax = Vector2.one;
                row.labelsHolder.sizeDelta = Vector2.zero;
                row.checkPointIndicatorsHolder.anchorMax = Vector2.right;
                row.checkPointIndicatorsHolder.offsetMin = Vector2.zero;
                row.checkPointIndicatorsHolder.offsetMax = new Vector2(0f, 20f);
                rows.Add(row);
            }
            board.playersScoreElements = rows.ToArray();
            board.playersScoreIndicators = rows.Select(r => r.playerScoreIndicator).ToArray();
            board.root.SetActive(false);
            ui.gameObject.AddComponent<FloatingTextLabelGenerator>().labelPrefab = SceneBuilders.Asset(() =>
            {
                var label = Ui<FloatingTextLabel>("FloatingTextLabel", null);
                label.mainContainer = label.GetComponent<RectTransform>();
                label.label = Text("Label", label.transform);
                return label;
            });
            var menu = ui.gameObject.AddComponent<InGameMenu>();
            menu.transition = Ui<CanvasGroup>("Transition", ui.transform);
            menu.transition.alpha = 0f;
            menu.transitionLabel = Text("Label", menu.transition.transform);
            menu.endGameRoot = Ui<RectTransform>("EndGame", ui.transform).gameObject;
            menu.endGameLabel = Text("Ranking", menu.endGameRoot.transform);
            menu.endGameRoot.SetActive(false);
            var draft = ui.gameObject.AddComponent<ObstacleSelectionMenu>();
            draft.root = Ui<VerticalLayoutGroup>("Draft", ui.transform).gameObject;
            draft.root.SetActive(false);
            draft.elementPrefab = SceneBuilders.Asset(() =>
            {
                var e = Ui<ObstacleSelectionElement>("ObstacleSelectionElement", null);
                e.nameLabel = Text("Name", e.transform);
                e.descriptionLabel = Text("Description", e.transform);
                e.thumbnail = Ui<RawImage>("Thumbnail", e.transform);
                return e;
            });
            Ui<ControlsMenu>("Controls", ui.transform).rowPrefab = SceneBuilders.Asset(() =>
            {
                var row = Ui<RebindRow>("RebindRow", null);
                row.actionLabel = Text("Action", row.transform);
                row.bindingLabel = Text("Binding", row.transform);
                return row;
            });
        }

        static void BuildMainMenu()
        {
            // The managers are made on the first visit (their Awake runs once the scene is built). Back at the menu the
            // game is over: no pending step (score board, next round) of the last game carries on, and its race count
            // and finish mode are gone (a new session's start at their defaults).
            var gm = GameManager.instance;
            if (!gm) BuildManagers();
            else
            {
                gm.SetState(GameManager.GameState.NULL);
                gm.StopAllCoroutines();
                gm.networkVariables.roundIndex.Value = 0;
                gm.networkVariables.isInFinishMode.Value = false;
            }
            foreach (var p in GameManager.Players) if (p && p.controller) p.controller.gameObject.SetActive(false);
            var root = Go("MainMenu");
            var canvas = Ui<Canvas>("MainMenuCanvas", root.transform);
            root.AddComponent<MainMenu>().versionLabel = Text("Version", canvas.transform, "v_1.0.3 WindowsPlayer");
            var camera = Go("MenuCamera", root.transform, new Vector3(0f, 2f, -10f)).AddComponent<Camera>();
            camera.gameObject.tag = "MainCamera";
            Go("EventSystem", root.transform).AddComponent<UnityEngine.EventSystems.EventSystem>();

            var music = Go("Music", root.transform).AddComponent<SplitScreenAudioMusicPlayer>();
            music.mainAudioSource = Go("Main", music.transform).AddComponent<AudioSource>();
            music.secondaryAudioSource = Go("Secondary", music.transform).AddComponent<AudioSource>();
            music.mainAudioSource.playOnAwake = music.secondaryAudioSource.playOnAwake = false;
            music.currentTrack = Catalogue.MenuTrack;

            var select = Ui<LevelSelect>("LevelSelect", canvas.transform);
            select.surfaceSprite = Ui<Image>("SurfaceSprite", select.transform);
            select.difficultyIconContainers = Enumerable.Range(0, 5).Select(i => Ui<Image>("Difficulty" + i, select.transform)).ToArray();
            select.difficultyIconContents = select.difficultyIconContainers.Select(c => Ui<Image>("Content", c.transform)).ToArray();
            select.elementsHolder = Ui<HorizontalLayoutGroup>("Levels", select.transform).transform;
            foreach (var s in Catalogue.Surfaces.Values)
                select.levelSelectUiElementValues[s] = new LevelSelect.LevelSelectSurfaceUiElementValues
                    { meshPreviewContainerSpriteColor = s.effects.mainColor, cornerSpriteColor = s.effects.mainColor, accentColor = s.effects.mainColor };
            select.elementPrefab = SceneBuilders.Asset(() =>
            {
                var e = Ui<LevelSelectElement>("LevelSelectElement", null);
                e.surfaceSprite = Ui<Image>("Surface", e.transform);
                e.nameLabel = Text("Name", e.transform);
                return e;
            });
            Ui<LobbyMenu>("Lobby", canvas.transform);
        }

        // A drawn road tile (default layer): surface, mesh, renderer, collider and LevelTileObject. The road's collision copy on
        // RoadCombined is the level's "CollisionMesh".
        static LevelTileObject TileObject(string name, Transform parent, Mesh mesh, Surface surface)
        {
            var go = Go(name, parent);
            go.AddComponent<SurfaceInfo>().surface = surface;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = surface.effects.material;
            go.AddComponent<MeshCollider>();
            var tile = go.AddComponent<LevelTileObject>();
            tile.nonBatchedMesh = mesh;
            return tile;
        }

        // A straight road along +z from the start cap R000B101 (z -10..0) over seven tiles to the finish (z 65); the level's other codes lie in a spare row at x 30. No checkpoint of its own: placed CheckpointGate cards register theirs.
        static void BuildLevel((string name, string scene, int difficulty, string road, string line, string[] spares) level)
        {
            var road = Catalogue.Surfaces[level.road];
            var concrete = Catalogue.Surfaces["Concrete"];
            var def = Go("LevelDefinition").AddComponent<LevelDefinition>();
            // A tile root named by its code, its pivot at `pivot`, turned (270, 270, 0): its road runs along +z from z - length to z, x from pivot.x to pivot.x + width
            // (a fork from pivot.x - 20).
            void Tile(string code, Vector3 pivot)
            {
                var (_, _, meshes) = Catalogue.Tile(code);
                var root = TileObject(code, null, meshes[0], road);
                root.transform.SetPositionAndRotation(pivot, Quaternion.Euler(270f, 270f, 0f));
                root.transform.localScale = Vector3.one * 100f;
                if (code.Substring(5).Contains("1"))
                {
                    TileObject("Border_L", root.transform, meshes[1], concrete);
                    TileObject("Border_R", root.transform, meshes[2], concrete);
                }
            }
            Tile("R000B101", new Vector3(-5f, 0f, 0f));
            for (int i = 1; i < 8; i++) Tile(level.line, new Vector3(-5f, 0f, i * 10f));
            float spare = 0f;
            foreach (var code in level.spares)
            {
                var (length, _, _) = Catalogue.Tile(code);
                Tile(code, new Vector3(30f, 0f, spare + length));
                spare += length + 5f;
            }
            const float end = 65f;
            var hull = Go("CollisionMesh", null, new Vector3(0f, -0.25f, 30f));
            hull.layer = Catalogue.RoadCombinedLayer;
            hull.transform.localScale = new Vector3(10f, 0.5f, 80f);
            hull.AddComponent<MeshFilter>().sharedMesh = Catalogue.Box;
            hull.AddComponent<MeshCollider>();

            // The start line stands on the start cap's pivot (the road's left edge, facing +z); spawns sit on the cap.
            def.startLine = Go("StartLine", null, new Vector3(-5f, 0f, 0f)).AddComponent<StartLine>();
            def.startLine.finishLineRootOffset = Go("FinishLineRootOffset", def.startLine.transform, new Vector3(5f, 0f, end)).transform;
            var spawner = Go("PlayerSpawner", def.startLine.transform).AddComponent<RandomPositionPlayerSpawner>();
            spawner.SetSpawns(Enumerable.Range(0, 8).Select(i => Go("Spawn" + i, spawner.transform, new Vector3(5f + (i % 4 - 1.5f) * 2f, 0.5f, -2f - i / 4 * 3f)).transform));
            spawner.timeTrialSpawn = Go("Spawn_TimeTrial", spawner.transform, new Vector3(5f, 0.5f, -3f)).transform;
            def.finishLine = Go("FinishLine", null, new Vector3(0f, 1f, end)).AddComponent<FinishLine>();
            def.finishLine.startLineRootOffset = Go("StartLineRootOffset", def.finishLine.transform, new Vector3(-5f, -1f, -end)).transform;
            def.finishLine.snapShotPos = Go("SnapShotPos", def.finishLine.transform, new Vector3(0f, 5f, 10f)).transform;
            var finishTrigger = def.finishLine.gameObject.AddComponent<BoxCollider>();
            finishTrigger.isTrigger = true;
            finishTrigger.size = new Vector3(10f, 4f, 1f);
            var obstacles = Go("ObstacleDefinition");
            obstacles.AddComponent<ObstacleManager>().allowedObstacleDescriptions = Catalogue.Cards.ToArray();
            var rules = obstacles.AddComponent<ObstacleLevelDefinition>();
            rules.forbiddenObstacleZones = new[] { Vector3.zero, new Vector3(0f, 0f, end) }.Select((p, i) =>
            {
                var zone = Go("ForbiddenZone" + i, obstacles.transform, p).AddComponent<BoxCollider>();
                zone.isTrigger = true;
                zone.size = new Vector3(12f, 6f, 6f);
                return zone;
            }).ToArray();

            var fog = Go("FogPlane", def.transform, new Vector3(0f, -6.5f, end / 2f));
            fog.transform.localScale = new Vector3(400f, 0.01f, 400f);
            fog.AddComponent<MeshFilter>().sharedMesh = Catalogue.Box;
            def.fogPlane = fog.AddComponent<MeshRenderer>();
            def.fogPlane.sharedMaterial = Catalogue.Materials["Fog"];
            fog.AddComponent<DeathPlane>();
            Go("Gravity").AddComponent<GravityShapeInfinitePlane>();
            def.levelLighting = Go("LevelLighting").AddComponent<LevelLighting>();
            var trails = Go("TrailsCamera", def.transform, new Vector3(0f, 50f, end / 2f));
            trails.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var trailCamera = trails.AddComponent<Camera>();
            trailCamera.orthographic = true;
            trailCamera.orthographicSize = end;
            trails.AddComponent<TrailCameraShaderValuesAssigner>().trailCamera = trailCamera;
            Go("SkidMarks").AddComponent<SkidMarkGenerator>();

            def.environmentVisualRoot = Go("Environment").transform;
            foreach (var key in new[] { level.road, "Asphalt", "Dirt" }.Distinct())
            {
                var biome = Catalogue.Biomes[key];
                var visuals = Go(biome.name + "EnvironmentBiomeVisuals", null, Vector3.zero);
                Catalogue.Part("tree", Go(biome.name + "props", visuals.transform, new Vector3(-12f, 0f, 20f)).transform, Vector3.up * 2f, new Vector3(1f, 4f, 1f), Catalogue.Materials["ToonWood"]);
                Catalogue.Part("Mountain", visuals.transform, new Vector3(-80f, 10f, end / 2f), new Vector3(60f, 40f, 60f), Catalogue.Materials["ToonWhite"]);
                def.environmentBiomes.Add(biome);
                def.environmentBiomeVisuals.Add(visuals);
            }
            var rush = Go("RushModeEnvironmentBiomeVisuals");
            rush.SetActive(false);
            def.SetRushModeVisuals(rush.transform);

            // The race music: intro, then the loop.
            var music = Go("Music").AddComponent<SplitScreenAudioMusicPlayer>();
            music.mainAudioSource = Go("Main", music.transform).AddComponent<AudioSource>();
            music.secondaryAudioSource = Go("Secondary", music.transform).AddComponent<AudioSource>();
            music.mainAudioSource.playOnAwake = music.secondaryAudioSource.playOnAwake = false;
            music.currentTrack = Catalogue.RaceTrack;

            var podium = Go("EndGamePlatform", null, new Vector3(-30f, 0f, end / 2f));
            def.endGamePlatform = podium.AddComponent<EndGamePlatform>();
            def.endGamePlatform.podiumPositions = Enumerable.Range(0, 3).Select(i => Go("Podium" + (i + 1), podium.transform, new Vector3((i == 0 ? 0 : i == 1 ? -3 : 3), 3 - i, 0f)).transform).ToArray();
        }

        // A player: data, networking, input (local players) and a car that waits inactive until a level places it.
        public static PlayerData MakePlayer(int index, int localIndex, ulong owner)
        {
            var root = Go("Player" + index);
            Object.DontDestroyOnLoad(root);
            var net = root.AddComponent<NetworkObject>();
            var data = root.AddComponent<PlayerData>();
            data.playerIndex.Value = index;
            data.DisplayNameRaw = "Player " + (index + 1);
            data.LocalIndex = localIndex;
            data.primaryColor.Value = Palette[index % Palette.Length];
            data.secondaryColor.Value = Palette[(index + 3) % Palette.Length];
            data.playerNetworking = root.AddComponent<PlayerNetworking>();
            data.playerNetworking.playerInfos = data;
            data.playerObstacleHandNetworking = root.AddComponent<PlayerObstacleHandNetworking>();

            var carRoot = Go("Car", root.transform);
            carRoot.SetActive(false);
            var car = carRoot.AddComponent<SphereCarController>();
            car.player = data;
            car.floorLayerMask = (1 << Catalogue.RoadCombinedLayer) | (1 << Catalogue.ObstacleLayer) | 1;
            var sphere = Go("Sphere", carRoot.transform);
            sphere.layer = Catalogue.PlayerLayer;
            car.sphereRigidbody = sphere.AddComponent<Rigidbody>();
            sphere.AddComponent<SphereCollider>().radius = 0.5f;
            car.car = Catalogue.Part("CarModel", carRoot.transform, Vector3.zero, new Vector3(1.6f, 0.8f, 2.6f), Catalogue.Mat("PlayerPrimaryColor", Catalogue.Materials["PlayerPrimaryColor"].shader, data.primaryColor.Value)).transform;
            car.hornSource = Go("Horn", car.car).AddComponent<AudioSource>();
            car.hornSource.playOnAwake = false;
            car.hornSource.clip = Catalogue.Horn;
            car.effects = carRoot.AddComponent<CarEffects>();
            car.effects.deathAudioClipCollection = ScriptableObject.CreateInstance<AudioClipCollection>();
            car.effects.deathAudioClipCollection.clips = new[] { Catalogue.Crash };
            data.controller = data.playerNetworking.carController = car;
            data.playerObstacleHandNetworking.Hide();
            return data;
        }

        // A local player's input and garage slot in the lobby.
        public static void AddLocalControls(PlayerData data, UnityEngine.InputSystem.InputDevice device, LobbyMenu lobby)
        {
            var input = data.gameObject.AddComponent<UnityEngine.InputSystem.PlayerInput>();
            var actions = Object.Instantiate(Catalogue.Controls);
            actions.devices = new[] { device };
            input.defaultActionMap = "Player";
            input.actions = actions;
            data.InitInputs(input, device);
            if (!lobby) return;
            var slot = Ui<PlayerInLobby>("PlayerInLobby" + data.LocalIndex, lobby.transform);
            slot.playerData = data;
            slot.selector = BuildGarage(slot.transform);
            lobby.players.Add(slot);
            slot.selector.Init(data);
        }

        // A garage: one "Paint" tab over a grid of car paints.
        static UnlockablePlayerCustomizationSelector BuildGarage(Transform parent)
        {
            var selector = Ui<UnlockablePlayerCustomizationSelector>("Garage", parent);
            selector.rootContainer = Ui<RectTransform>("Root", selector.transform).gameObject;
            selector.tabs = Ui<TabGroup>("Tabs", selector.rootContainer.transform);
            var header = Ui<LayoutElement>("PaintTab", Ui<HorizontalLayoutGroup>("Headers", selector.tabs.transform).transform);
            var grid = Ui<UnlockableContentGridUi>("PaintGrid", selector.rootContainer.transform);
            grid.selectionGridElementPrefab = SceneBuilders.Asset(() =>
            {
                var e = Ui<UnlockableContentGridElementUi>("GridElement", null);
                e.background = e.gameObject.AddComponent<Image>();
                e.previewImage = Ui<RawImage>("Preview", e.transform);
                e.indexLabel = Text("Index", e.transform);
                e.button = Ui<CustomButton>("Button", e.transform);
                return e;
            });
            grid.Init(Palette.Select((c, i) =>
            {
                var paint = ScriptableObject.CreateInstance<UnlockableContent.UnlockableContent>();
                paint.name = "Paint" + i;
                paint.color = c;
                return paint;
            }).ToList());
            selector.carPaintGrid = grid;
            selector.tabs.tabs = new[]
            {
                new Tab
                {
                    headerName = "Paint", containerLayout = header, root = grid.gameObject,
                    container = Ui<GradientImageWithBorderRadius>("Container", header.transform),
                    headerLabel = Text("Label", header.transform), iconHolder = Ui<Image>("Icon", header.transform),
                },
            };
            return selector;
        }
    }
}
