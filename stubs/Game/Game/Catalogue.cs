// Stand-in only (no such type in the game): the game's assets made in code once: layers, shaders, materials, meshes, surfaces, biomes, stock levels, cards, affixes, card texts, input actions and clips.
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Levels;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Obstacles.ObstacleGameModifiers;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Utils;
using World;

namespace Game
{
    public static class Catalogue
    {
        public const int ObstacleLayer = 9, PlayerLayer = 8, RoadCombinedLayer = 16;
        public static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        public static readonly Dictionary<string, Surface> Surfaces = new Dictionary<string, Surface>();
        public static readonly Dictionary<string, LevelEnvironmentBiome> Biomes = new Dictionary<string, LevelEnvironmentBiome>();
        public static readonly List<Level> Levels = new List<Level>();
        public static readonly List<ObstacleDescription> Cards = new List<ObstacleDescription>();
        public static readonly List<ObstacleAffixDescription> Affixes = new List<ObstacleAffixDescription>();
        public static InputActionAsset Controls;
        public static AudioClip MenuIntro, MenuLoop, Horn, Crash;
        public static Sounds.MusicTrack RaceTrack;
        public static Sounds.MusicTrack MenuTrack;
        public static Mesh Box;

        // Stock levels: name, scene, difficulty, road surface, the code of the straight tiles after the start cap R000B101,
        // and the level's other tile codes (laid in a spare row beside the road, so other levels' routes can borrow them).
        public static readonly (string name, string scene, int difficulty, string road, string line, string[] spares)[] StockLevels =
        {
            ("Snake", "Snake", 1, "Asphalt", "R001B101", new[] { "R003B101", "R004B101", "R009B101", "R012B101", "R013B101", "R017B101", "R018B101", "R021B101", "R024B101", "R052B101", "R053B101", "R163B101",
                "R019B101", "R020B101", "R022B101", "R026B101", "R067B101", "R078B101" }),
            ("Danibugne", "Danibugne", 2, "Sand", "R001B101", new[] { "R114B101", "R007B101", "R063B101", "R064B101", "R068B101", "R069B101" }),
            ("Nice Ice", "NiceIce", 3, "Ice", "R001B101", new[] { "R063B101", "R152B101", "R016B020", "R153B101", "R064B101" }),
            ("Umbrellas", "Umbrellas", 4, "Mud", "R163B101", new[] { "R162B101", "R165B101", "R164B101", "R166B101" }),
        };

        // Tile shapes by the first four characters of a code (tile-local metres, before the tile's (270, yaw, 0) turn):
        // a straight runs from x = -length (entry, `rise` higher) to x = 0, 10 wide along y; a turn covers 10 x cells square,
        // entered at x = 0 and left at y = 10 x cells, `rise` higher; the fork of a split (R078) is 40 long from its stem
        // (y 0..10 at x = 0) to its branches (y 20..30 and -20..-10 at x = -40).
        static readonly Dictionary<string, (float length, float rise)> Straights = new Dictionary<string, (float, float)>
            { ["R003"] = (10, 2), ["R004"] = (10, 5), ["R009"] = (20, 4), ["R012"] = (20, 5), ["R013"] = (20, 5), ["R063"] = (20, 9), ["R064"] = (20, 9) };
        static readonly Dictionary<string, (int cells, float rise)> Turns = new Dictionary<string, (int, float)>
            { ["R017"] = (1, 0), ["R018"] = (2, 0), ["R019"] = (2, 4), ["R020"] = (2, 2), ["R052"] = (2, -4), ["R053"] = (2, -2), ["R021"] = (3, 0),
              ["R022"] = (3, 4), ["R067"] = (3, 0), ["R068"] = (3, 0), ["R024"] = (4, 0), ["R026"] = (4, 2), ["R069"] = (4, 0) };
        static readonly Dictionary<string, Mesh[]> TileMeshes = new Dictionary<string, Mesh[]>();

        // A code's footprint (metres) and meshes (tile-local, the tile is scaled 100): road, left border, right border.
        public static (float length, float width, Mesh[] meshes) Tile(string code)
        {
            var key = code.Substring(0, 4);
            bool turn = Turns.TryGetValue(key, out var c), fork = key == "R078";
            var (length, rise) = Straights.TryGetValue(key, out var s) ? s : turn ? (10f * c.cells, c.rise) : fork ? (40f, 0f) : (10f, 0f);
            float width = turn ? length : fork ? 50f : 10f, y0 = fork ? -20f : 0f;
            if (!TileMeshes.TryGetValue(key, out var meshes))
                TileMeshes[key] = meshes = new[] { turn ? Fan(key, length, rise, 0.5f) : Slab(key, -length, y0, y0 + width, rise, 0f, 0.5f),
                    Slab(key + "BorderL", -length, y0 - 1f, y0, rise + 1f, 1f, 1.5f),
                    Slab(key + "BorderR", -length, y0 + width, y0 + width + 1f, rise + 1f, 1f, 1.5f) };
            return (length, width, meshes);
        }

        // A slab over x in [x0, 0], y in [y0, y1] (metres, stored / 100), its top at z = topA at x0 and topB at 0, `thickness` deep.
        static Mesh Slab(string name, float x0, float y0, float y1, float topA, float topB, float thickness)
        {
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++)
            {
                float top = (i & 1) == 0 ? topA : topB;
                v.Add(new Vector3((i & 1) == 0 ? x0 : 0f, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? top - thickness : top) / 100f);
            }
            return NewMesh(name, v, new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
        }

        // A turn's road over the square [-size, 0] x [0, size]: a fan of level rays from the corner it turns about (0, size), 10 degrees
        // apart, rising evenly by `rise` from the entry edge (x = 0) to the exit edge (y = size), so both edges are level; `thickness` deep.
        static Mesh Fan(string name, float size, float rise, float thickness)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int i = 0, k = 0; i <= 9; i++, k += 4)
            {
                float a = i * 10f * Mathf.Deg2Rad;
                var corner = new Vector3(0f, size, rise * i / 9f);
                var edge = corner + new Vector3(-Mathf.Sin(a), -Mathf.Cos(a), 0f) * (size / Mathf.Max(Mathf.Cos(a), Mathf.Sin(a)));
                v.AddRange(new[] { corner, edge, corner + Vector3.back * thickness, edge + Vector3.back * thickness }.Select(p => p / 100f));
                if (i > 0) t.AddRange(new[] { k - 4, k + 1, k - 3, k - 4, k, k + 1, k - 2, k - 1, k + 3, k - 2, k + 3, k + 2 });
            }
            return NewMesh(name, v, t);
        }

        static Mesh NewMesh(string name, List<Vector3> vertices, List<int> triangles)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static bool built;

        public static void Build()
        {
            if (built) return;
            built = true;
            LayerNames.Set(PlayerLayer, "Player");
            LayerNames.Set(ObstacleLayer, "Obstacle");
            LayerNames.Set(RoadCombinedLayer, "RoadCombined");
            var toon = Shader.Register("Toon", "_Color", "_ColorSecondary", "_RampTint", "_MainTex");
            foreach (var (name, color) in new[] { ("ToonWhite", Color.white), ("ToonWood", new Color(0.55f, 0.35f, 0.2f)), ("CheckPointOutline", Color.yellow),
                ("PlayerPrimaryColor", Color.red), ("PlayerSecondaryColor", Color.blue), ("PlayerColorsPattern", Color.white), ("Fog", new Color(0.6f, 0.7f, 0.8f)) })
                Materials[name] = Mat(name, toon, color);
            // The unit cube every box part shares: the engine's own primitive mesh.
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Box = cube.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(cube);
            var previewMesh = new Mesh { name = "LevelPreview" };
            previewMesh.SetVertices(new List<Vector3> { new(-1, 0, 0), new(1, 0, 0), new(-1, 0, 9), new(1, 0, 9), new(-1.2f, 0, 0), new(-1, 0, 0), new(-1.2f, 0, 9), new(-1, 0, 9) });
            previewMesh.subMeshCount = 2;
            previewMesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3 }, 0);
            previewMesh.SetTriangles(new List<int> { 4, 6, 5, 5, 6, 7 }, 1);
            foreach (var (name, friction, color, biome) in new[] { ("Asphalt", 1f, Color.gray, "city"), ("Concrete", 0.9f, Color.white, "park"), ("Ice", 0.2f, Color.cyan, "snow"),
                ("Sand", 0.7f, Color.yellow, "desert"), ("Mud", 0.5f, new Color(0.4f, 0.25f, 0.1f), "swamp"), ("Dirt", 0.8f, new Color(0.5f, 0.4f, 0.3f), "grass"), ("Magma", 0.9f, Color.red, "lava") })
            {
                var s = ScriptableObject.CreateInstance<Surface>();
                s.name = name;
                s.friction = friction;
                s.effects.material = Materials["Road_" + name] = Mat("Road_" + name, toon, color);
                s.effects.mainColor = color;
                Surfaces[name] = s;
                var b = ScriptableObject.CreateInstance<LevelEnvironmentBiome>();
                b.name = biome;
                b.matchingSurface = s;
                Biomes[name] = b;
                Materials["LevelMeshPreview_" + name] = Mat("LevelMeshPreview_" + name, toon, color);
            }
            foreach (var l in StockLevels)
            {
                var level = ScriptableObject.CreateInstance<Level>();
                level.name = l.name;
                level.sceneName = l.scene;
                level.difficulty = l.difficulty;
                level.biomeSurface = Surfaces[l.road];
                level.thumbnailImage = level.previewImage = Texture(8, level.biomeSurface.effects.mainColor);
                var preview = SceneBuilders.Asset(() =>
                {
                    var go = new GameObject(l.name + "Preview");
                    go.AddComponent<MeshFilter>().sharedMesh = previewMesh;
                    var r = go.AddComponent<MeshRenderer>();
                    r.sharedMaterials = new[] { Materials["LevelMeshPreview_" + l.road], Materials["LevelMeshPreview_Concrete"] };
                    return r;
                });
                level.previewMeshes = new[] { new Level.LevelPreviewMesh(previewMesh, preview, new[] { Surfaces[l.road], Surfaces["Concrete"] }) };
                level.surfaceTileCount = new List<Level.SurfaceCount> { new Level.SurfaceCount(Surfaces[l.road], 8 + l.spares.Length), new Level.SurfaceCount(Surfaces["Concrete"], 2 * (8 + l.spares.Length)) };
                Levels.Add(level);
            }
            BuildAffixes();
            BuildCards();
            BuildControls();
            MenuIntro = Clip("music_menu_intro", 4f);
            MenuLoop = Clip("music_menu_loop", 8f);
            // The menu's music track is an asset: one object for every visit of the menu.
            MenuTrack = ScriptableObject.CreateInstance<Sounds.MusicTrack>();
            MenuTrack.name = "MenuTrack";
            MenuTrack.intro = MenuIntro;
            MenuTrack.main = MenuLoop;
            Horn = Clip("horn_default", 0.5f);
            Crash = Clip("car_crash", 0.5f);
            RaceTrack = ScriptableObject.CreateInstance<Sounds.MusicTrack>();
            RaceTrack.name = "RaceTrack";
            RaceTrack.intro = Clip("music_race_intro", 2f);
            RaceTrack.main = Clip("music_race_loop", 8f);
        }

        static void BuildAffixes()
        {
            foreach (var (name, scale) in new[] { ("NoAffix", 0f), ("Big", 1.5f), ("Small", 0.6f) })
            {
                var a = ScriptableObject.CreateInstance<ObstacleAffixDescription>();
                a.name = name;
                if (scale > 0f)
                {
                    a.callbacks = ScriptableObject.CreateInstance<ObstacleAffixCallbacks>();
                    a.callbacks.name = name + "Callbacks";
                    a.callbacks.scaleFactor = scale;
                }
                Affixes.Add(a);
            }
        }

        // Every card: its prefab (an asset), kind, rarity and texts.
        static void BuildCards()
        {
            var table = LocalizationSettings.StringDatabase.GetTable("Cards");
            ObstacleDescription Card<T>(string name, ObstacleType type, ObstacleDescription.ObstacleRarity rarity, string title, string text, Action<T, GameObject> dress, bool solid = true) where T : Obstacle
            {
                var prefab = SceneBuilders.Asset(() =>
                {
                    var go = new GameObject(name) { layer = ObstacleLayer };
                    go.AddComponent<NetworkObject>();
                    var o = go.AddComponent<T>();
                    var body = Part("Body", go.transform, Vector3.up * 0.5f, new Vector3(2f, 1f, 2f), Materials["ToonWhite"]);
                    if (solid) body.AddComponent<BoxCollider>();
                    dress?.Invoke(o, go);
                    return o;
                });
                var d = ScriptableObject.CreateInstance<ObstacleDescription>();
                d.name = name;
                d.prefab = prefab;
                d.type = type;
                d.rarity = rarity;
                d.id = new SerializableGuid(new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(name))));
                d.displayName = new LocalizedString("Cards", name + ".name");
                d.description = new LocalizedString("Cards", name + ".description");
                table.AddEntry(name + ".name", title);
                table.AddEntry(name + ".description", text);
                d.thumbnail = Texture(8, Color.white);
                d.allowedAffixes = type == ObstacleType.Trap ? Affixes.Skip(1).ToArray() : new ObstacleAffixDescription[0];
                Cards.Add(d);
                return d;
            }
            BoxCollider Trigger(GameObject go, Vector3 size)
            {
                var c = go.AddComponent<BoxCollider>();
                c.isTrigger = true;
                c.size = size;
                return c;
            }
            const ObstacleType Trap = ObstacleType.Trap;
            var common = ObstacleDescription.ObstacleRarity.Common;
            var pea = Card<Obstacle>("Pea", Trap, common, "Pea", "A small green block in the way.", (o, go) => go.GetComponentInChildren<MeshRenderer>(true).sharedMaterial = Mat("Pea", Materials["ToonWood"].shader, Color.green));
            Card<Obstacle>("Crate", Trap, common, "Crate", "A wooden crate.", (o, go) => go.GetComponentInChildren<MeshRenderer>(true).sharedMaterial = Materials["ToonWood"]);
            Card<Obstacle>("Spikes", Trap, ObstacleDescription.ObstacleRarity.Uncommon, "Spikes", "Drive over them and you are out.",
                (o, go) => Trigger(Part("KillZone", go.transform, Vector3.up, Vector3.one * 2f, null), Vector3.one).gameObject.AddComponent<KillZone>().parent = o, false);
            Card<Obstacle>("Bumper", Trap, common, "Bumper", "Bounces cars away.",
                (o, go) => Trigger(Part("BounceZone", go.transform, Vector3.up, Vector3.one * 2.5f, null), Vector3.one).gameObject.AddComponent<BounceZone>().bounceFactor = 1.5f);
            Card<Obstacle>("Booster", Trap, common, "Booster", "Speeds cars up.", (o, go) =>
            {
                var zone = Part("AccelerationZone", go.transform, Vector3.up * 0.5f, new Vector3(3f, 1f, 4f), null).AddComponent<AccelerationZone>();
                zone.trigger = Trigger(zone.gameObject, Vector3.one);
                zone.setVelocityOnEnter = true;
            }, false);
            Card<Obstacle>("Glue", Trap, common, "Glue", "Slows cars down.",
                (o, go) => Trigger(Part("SlowDownZone", go.transform, Vector3.up * 0.5f, new Vector3(3f, 1f, 4f), null), Vector3.one).gameObject.AddComponent<SlowDownZone>(), false);
            Card<Obstacle>("Laser", Trap, ObstacleDescription.ObstacleRarity.Rare, "Laser", "A turning beam that kills.", (o, go) =>
            {
                var pivot = Part("Pivot", go.transform, Vector3.up, Vector3.one, null);
                var spin = pivot.AddComponent<NetworkAnimatedRotation>();
                spin.target = pivot.transform;
                spin.max = new Vector3(0f, 360f, 0f);
                pivot.AddComponent<KillRay>().length = 10f;
            });
            Card<Obstacle>("Coin", Trap, ObstacleDescription.ObstacleRarity.Uncommon, "Coin", "A point for whoever grabs it.",
                (o, go) => Trigger(Part("Coin", go.transform, Vector3.up, Vector3.one, null), Vector3.one).gameObject.AddComponent<ScorePointZone>());
            Card<Obstacle>("SpeedCamera", Trap, ObstacleDescription.ObstacleRarity.Uncommon, "Speed Camera", "Flashes cars that go too fast.",
                (o, go) => Trigger(Part("SpeedCamera", go.transform, Vector3.up, new Vector3(4f, 2f, 1f), null), Vector3.one).gameObject.AddComponent<SpeedCamera>());
            Card<ObstacleCheckpoint>("CheckpointGate", ObstacleType.RACING_CHECKPOINT, ObstacleDescription.ObstacleRarity.Rare, "Checkpoint", "A checkpoint every car must pass.", (o, go) =>
            {
                var gate = Part("Gate", go.transform, Vector3.up * 2f, new Vector3(8f, 4f, 0.5f), Materials["CheckPointOutline"]);
                Trigger(gate, Vector3.one);
                o.checkPoint = gate.AddComponent<CheckPoint>();
            }, false);
            Card<ObstacleDelete>("DeleteSmall", Trap, ObstacleDescription.ObstacleRarity.Uncommon, "Bomb", "Deletes the obstacles around it.", (o, go) =>
            {
                o.triggerSphere = go.AddComponent<SphereCollider>();
                o.triggerSphere.isTrigger = true;
                o.triggerSphere.radius = 6f;
            }, false);
            Card<ObstacleScatter>("Scatter", Trap, ObstacleDescription.ObstacleRarity.Rare, "Pea Shooter", "Scatters peas around it.", (o, go) => o.obstacleToScatter = pea, false);
            Card<ObstacleSurfaceSwap>("SurfaceSwap", Trap, ObstacleDescription.ObstacleRarity.Rare, "Ice Patch", "Freezes the road around it.", (o, go) => o.surfaceToSwapTo = Surfaces["Ice"], false);
            var dash = Card<ObstacleGameModifierDashCount>("GameModifier_DashCountIncrease", ObstacleType.GameModifier, ObstacleDescription.ObstacleRarity.Legendary,
                "Extra Dash", "Every car gets one more dash.", null, false);
            dash.isFullArt = true;
            dash.overrideBackGroundMaterial = Mat("CardBackground_FullArt", Materials["ToonWhite"].shader, Color.white);
            dash.overrideBackGroundMaterialTexture = Sprite.Create(dash.thumbnail, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f);
            dash.overrideBackGroundMaterialNormalMap = Texture(8, new Color(0.5f, 0.5f, 1f));
            Card<ObstacleGameModifierSurfacesSwap>("GameModifier_SurfacesSwap", ObstacleType.GameModifier, ObstacleDescription.ObstacleRarity.Rare, "Winter",
                "Every asphalt road turns to ice.", (o, go) => o.surfaceSwaps.Add(new ObstacleGameModifierSurfacesSwap.SurfaceSwapTuple { from = Surfaces["Asphalt"], to = Surfaces["Ice"] }), false);
        }

        // The players' controls: driving ("Player") and card placement ("ObstaclePlacement"), keyboard and pad.
        static void BuildControls()
        {
            Controls = ScriptableObject.CreateInstance<InputActionAsset>();
            Controls.name = "PlayerControls";
            void Add(InputActionMap map, string name, string key, string pad)
            {
                var a = map.AddAction(name, InputActionType.Button);
                a.AddBinding(key).WithGroup("Keyboard&Mouse");
                a.AddBinding(pad).WithGroup("Gamepad");
            }
            var player = Controls.AddActionMap("Player");
            Add(player, "Accelerate", "<Keyboard>/upArrow", "<Gamepad>/buttonSouth");
            Add(player, "SteerLeft", "<Keyboard>/leftArrow", "<Gamepad>/dpad/left");
            Add(player, "SteerRight", "<Keyboard>/rightArrow", "<Gamepad>/dpad/right");
            Add(player, "Honk", "<Keyboard>/h", "<Gamepad>/buttonNorth");
            Add(player, "Dash", "<Keyboard>/space", "<Gamepad>/buttonEast");
            var placement = Controls.AddActionMap("ObstaclePlacement");
            Add(placement, "Place", "<Keyboard>/enter", "<Gamepad>/buttonSouth");
            Add(placement, "Rotate", "<Keyboard>/r", "<Gamepad>/rightShoulder");
            var names = LocalizationSettings.StringDatabase.GetTable("Controls");
            foreach (var (action, text) in new[] { ("Accelerate", "Accelerate"), ("SteerLeft", "Steer left"), ("SteerRight", "Steer right"), ("Honk", "Honk"), ("Dash", "Dash") })
                names.AddEntry(action, text);
        }

        public static Material Mat(string name, Shader shader, Color color)
        {
            var m = new Material(shader) { name = name };
            m.SetColor("_Color", color);
            return m;
        }

        static Texture2D Texture(int size, Color color)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.SetPixels(Enumerable.Repeat(color, size * size).ToArray());
            t.Apply();
            return t;
        }

        // A quiet clip of `seconds` (22 050 Hz mono).
        static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(22050 * seconds), 1, 22050, false);

        // A child box part: mesh and material when given one, scaled to `size`.
        public static GameObject Part(string name, Transform parent, Vector3 localPosition, Vector3 size, Material material)
        {
            var go = new GameObject(name) { layer = parent ? parent.gameObject.layer : 0 };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = size;
            if (material)
            {
                go.AddComponent<MeshFilter>().sharedMesh = Box;
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            return go;
        }
    }
}
