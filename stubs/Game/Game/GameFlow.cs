// Stand-in only (no such type in the game): the game loop as one call per step, for the example's commands and the tests; each step runs frames until the game reaches the next phase.
using System;
using System.Collections.Generic;
using System.Linq;
using CameraUtils;
using Game.Levels;
using Menus;
using Menus.UI;
using Obstacles;
using Player;
using UI.ScoreBoard;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Game
{
    public static class GameFlow
    {
        const float DriveSpeed = 25f;
        const int MaxFrames = 6000;

        static GameManager Gm => GameManager.instance;
        static GameManager.GameState State => Gm ? Gm.State : GameManager.GameState.NULL;

        public static void Boot() => Scenes.Register();

        // Runs frames until `done` (at most `frames`, MaxFrames by default); false if it never came.
        public static bool RunUntil(Func<bool> done, int frames = 0) => FrameDriver.RunUntil(done, frames > 0 ? frames : MaxFrames);

        public static void MainMenu()
        {
            int frame = Time.frameCount; // the load happens at the next frame, even from the main menu
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
            RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainMenu" && Time.frameCount > frame, 10);
        }

        // A hosted session with `localPlayers` on this machine (keyboard, then pads) and `remotePlayers` connected clients.
        public static IReadOnlyList<PlayerData> Lobby(int localPlayers, int remotePlayers = 0)
        {
            var nm = NetworkManager.Singleton;
            if (!nm || !nm.IsListening) NetworkDriver.StartHost();
            foreach (var p in GameManager.Players) if (p) UnityEngine.Object.Destroy(p.gameObject);
            GameManager.Players.Clear();
            // Clients of an earlier lobby beyond this one's remote players leave.
            foreach (var id in NetworkManager.Singleton.ConnectedClientsIds.Where(id => id > (ulong)remotePlayers).ToList()) NetworkDriver.DisconnectClient(id);
            var cameras = CameraManager.instance;
            cameras.playerCameras.Clear();
            cameras.placementCameras.Clear();
            var lobby = UnityEngine.Object.FindObjectOfType<LobbyMenu>();
            for (int i = 0; i < localPlayers + remotePlayers; i++)
            {
                bool local = i < localPlayers;
                ulong owner = local ? NetworkManager.ServerClientId : (ulong)(i - localPlayers + 1);
                if (!local) NetworkDriver.ConnectClient(owner);
                var p = Scenes.MakePlayer(i, local ? i : -1, owner);
                p.NetworkObject.SpawnWithOwnership(owner);
                GameManager.Players.Add(p);
                if (!local) continue;
                var device = i == 0 ? (InputDevice)Keyboard.current : i == 1 && Gamepad.current != null ? Gamepad.current : InputSystem.AddDevice<Gamepad>("Gamepad" + i);
                Scenes.AddLocalControls(p, device, lobby);
                var view = new GameObject("Camera").AddComponent<Camera>();
                view.transform.SetParent(p.controller.car, false);
                view.transform.localPosition = new Vector3(0f, 3f, -6f);
                if (i == 0) view.gameObject.tag = "MainCamera";
                var top = new GameObject("PlacementCamera").AddComponent<Camera>();
                top.transform.SetParent(p.transform, false);
                top.enabled = false;
                cameras.playerCameras.Add(view);
                cameras.placementCameras.Add(top);
            }
            GameManager.splitScreenCount = Math.Max(1, localPlayers);
            FrameDriver.Run(1);
            return GameManager.Players;
        }

        public static LevelSelect LevelSelect()
        {
            var select = UnityEngine.Object.FindObjectOfType<LevelSelect>();
            select.BuildUI();
            FrameDriver.Run(1);
            return select;
        }

        // A level by index or by level or scene name, loaded through Game.SceneManager.LoadLevel up to LevelManager.InitLevel.
        public static Level LoadLevel(string nameOrIndex)
        {
            var levels = LevelManager.instance.levels;
            var level = int.TryParse(nameOrIndex, out int i) && i >= 0 && i < levels.Length ? levels[i]
                : levels.FirstOrDefault(l => l && (string.Equals(l.name, nameOrIndex, StringComparison.OrdinalIgnoreCase) || string.Equals(l.sceneName, nameOrIndex, StringComparison.OrdinalIgnoreCase)));
            if (!level) throw new ArgumentException($"No level '{nameOrIndex}'. Levels: {string.Join(", ", levels.Where(l => l).Select(l => l.name))}");
            var select = UnityEngine.Object.FindObjectOfType<LevelSelect>();
            if (select) select.UpdateSelectedLevel(level);
            SceneManager.instance.LoadLevel(level);
            RunUntil(() => State == GameManager.GameState.FreeRoam && LevelManager.instance.levelDefinition, 600);
            return level;
        }

        // Finishes a score board still counting, starts a game if none runs, then each player takes the first free card of the draft.
        public static List<ObstacleDescription> Draft()
        {
            if (State == GameManager.GameState.POST_GAME || State == GameManager.GameState.CountdownToNextRound) ScoreBoard();
            if (State != GameManager.GameState.Selection) Gm.StartGame();
            var menu = ObstacleSelectionMenu.instance;
            foreach (var p in GameManager.Players)
            {
                var free = menu.elements.FirstOrDefault(e => !e.selectedBy);
                if (free) menu.Pick(p, free.slot);
            }
            RunUntil(() => State == GameManager.GameState.ObstaclePlacement, 600);
            return GameManager.Players.Select(p => p.currentObstacle ? p.currentObstacle.description : null).ToList();
        }

        // Every held card goes down on the road, spread along it and 3 m to either side (a card handed over while placing, one
        // step further on); then the countdown runs to the race.
        public static List<Obstacle> Place()
        {
            var path = RoadPath(LevelManager.instance.levelDefinition);
            var placed = new List<Obstacle>();
            for (int pass = 0; pass < 3; pass++)
            {
                var held = GameManager.Players.Where(p => p.currentObstacle).ToList();
                for (int i = 0; i < held.Count; i++)
                {
                    var o = held[i].currentObstacle;
                    int at = Mathf.Clamp((i + 1) * path.Count / (held.Count + 1) + pass, 1, path.Count - 1);
                    var side = Vector3.Cross(Vector3.up, (path[at] - path[at - 1]).normalized);
                    o.transform.position = path[at] + side * (i % 2 == 0 ? -3f : 3f);
                    o.ForcePlaceObstacle();
                    placed.Add(o);
                }
            }
            RunUntil(() => State == GameManager.GameState.Racing, 900);
            return placed;
        }

        // The road's centre line: the centres of the level's tiles in order (borders left out) up to the one nearest the finish, then the finish line.
        static List<Vector3> RoadPath(LevelDefinition level)
        {
            var finish = level.finishLine.transform.position;
            var path = level.tiles.Where(t => t && t.gameObject.activeInHierarchy && !(t.transform.parent && t.transform.parent.GetComponentInParent<World.LevelTileObject>()))
                .Select(t => t.GetComponent<Renderer>() is { } r && r ? r.bounds.center : t.transform.position).ToList();
            int last = path.Count == 0 ? -1 : path.IndexOf(path.OrderBy(p => (p - finish).sqrMagnitude).First());
            path = path.Take(last + 1).ToList();
            path.Add(finish);
            return path;
        }

        // Drives every car along the road to the finish (through any checkpoint still missing) by setting its sphere's velocity, until the race is over;
        // a car in the air, or rising off the road (a cannon's shot), is left to its flight.
        public static void Race()
        {
            RunUntil(() => State == GameManager.GameState.Racing, 900);
            path = RoadPath(LevelManager.instance.levelDefinition);
            progress.Clear();
            FrameDriver.FrameStarted += Drive;
            try { RunUntil(() => State != GameManager.GameState.Racing, 3600); }
            finally { FrameDriver.FrameStarted -= Drive; }
        }

        static List<Vector3> path = new List<Vector3>();
        static readonly Dictionary<PlayerData, int> progress = new Dictionary<PlayerData, int>();

        static void Drive()
        {
            var level = LevelManager.instance ? LevelManager.instance.levelDefinition : null;
            if (State != GameManager.GameState.Racing || !level) return;
            foreach (var p in GameManager.Players)
            {
                if (!p.controller || p.isDead.Value || p.finishedRace.Value) continue;
                var body = p.controller.sphereRigidbody;
                progress.TryGetValue(p, out int i);
                while (i < path.Count - 1 && Vector3.ProjectOnPlane(path[i] - body.position, Vector3.up).magnitude < 4f) i++;
                progress[p] = i;
                var target = path[i];
                int missing = p.passedCheckPoints.FindIndex(t => t == 0);
                if (i == path.Count - 1 && missing >= 0 && missing < level.checkpoints.Count) target = level.checkpoints[missing].transform.position;
                var flat = Vector3.ProjectOnPlane(target - body.position, Vector3.up);
                if (p.controller.OnGround && body.velocity.y <= 0f) body.velocity = flat.normalized * DriveSpeed + Vector3.up * body.velocity.y;
                p.controller.accelerationInput = 1f;
            }
        }

        // The score board counts the round, then the game goes on to the next draft or to the final results.
        public static void ScoreBoard() => RunUntil(() => (State == GameManager.GameState.Selection || State == GameManager.GameState.EndGame)
            && !(ScoreBoardMenu.instance && ScoreBoardMenu.instance.isCounting), 3000);

        // "state: name points (finished|dead|racing), ...".
        public static string Standings() => State + ": " + string.Join(", ", GameManager.Players.Select(p =>
            $"{p.DisplayNameRaw} {Gm.ScoreOf(p).Total} ({(p.finishedRace.Value ? "finished" : p.isDead.Value ? "dead" : "racing")})"));

        public static void Round()
        {
            Draft();
            Place();
            Race();
            ScoreBoard();
        }

        // The controls menu opened for one player: its rebind rows.
        public static List<RebindRow> Controls(int player)
        {
            var menu = UnityEngine.Object.FindObjectOfType<ControlsMenu>();
            menu.BuildRows(GameManager.Players[player]);
            return menu.rows;
        }

        // Rounds until the final results, then the podium animation.
        public static void Results()
        {
            for (int i = 0; i < 10 && State != GameManager.GameState.EndGame; i++) Round();
            var platform = LevelManager.instance.levelDefinition.endGamePlatform;
            RunUntil(() => State == GameManager.GameState.EndGame && !(platform && platform.animating), 600);
        }
    }
}
