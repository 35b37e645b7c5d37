// Stand-in for the game's round loop: GameManager (players, game state, draft -> placement -> race -> score board -> next round or final results) with its network variables, and PlayerManager.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.Levels;
using Game.Scores;
using Menus;
using Menus.UI;
using Obstacles;
using Player;
using UI.ScoreBoard;
using Unity.Netcode;
using UnityEngine;
using Utils;
using Utils.Networking;

namespace Game
{
    public struct GameRules
    {
        public bool isFirstRoundRacing;
        public ulong obstaclePlacementTimerSec;
        public int roundCount;
        public int pointsToWin;
    }

    public class GameManagerNetworkVariables : NetworkBehaviour
    {
        public NetworkVariable<GameManager.GameState> state = new NetworkVariable<GameManager.GameState>();
        public NetworkVariable<int> roundIndex = new NetworkVariable<int>();
        public NetworkVariable<bool> isInFinishMode = new NetworkVariable<bool>();
        public NetworkVariable<GameRules> currentGameRules = new NetworkVariable<GameRules>(new GameRules { roundCount = 3, pointsToWin = 10 });
    }

    public class GameManager : NetworkBehaviour
    {
        // One number per phase; the parts' spellings of a phase share it.
        public enum GameState
        {
            NULL = 0, None = 0,
            LOADING = 1,
            FreeRoam = 2,
            Selection = 3,
            ObstaclePlacement = 4, PreCountdown = 4,
            CountdownToNextRace = 5,
            Racing = 6, Race = 6, IN_GAME = 6,
            LeaderboardAndOpponentCredits = 7, POST_GAME = 7,
            CountdownToNextRound = 8, NEW_MAZE = 8,
            EndGame = 9,
        }

        public static GameManager instance;
        public static List<PlayerData> Players = new List<PlayerData>();
        public static int splitScreenCount = 1;
        public GameManagerNetworkVariables networkVariables;
        public readonly Dictionary<PlayerData, PlayerScore> scores = new Dictionary<PlayerData, PlayerScore>();
        public double raceStartTime = double.NaN;
        public (int, ObstacleDescription)[] draft = new (int, ObstacleDescription)[0];
        public (int, Obstacles.ObstacleAffixes.ObstacleAffixDescription)[] draftAffixes = new (int, Obstacles.ObstacleAffixes.ObstacleAffixDescription)[0];
        private bool _hasHandledObstaclePlacementTimer;
        float placementStart;
        Coroutine phase;

        public GameState State => networkVariables ? networkVariables.state.Value : GameState.NULL;
        public static bool IsRacing => instance && instance.State == GameState.Racing;
        int Round => networkVariables.roundIndex.Value;

        private void Awake()
        {
            instance = this;
            if (!networkVariables) networkVariables = GetComponent<GameManagerNetworkVariables>();
        }

        public void SetState(GameState state) => networkVariables.state.Value = state;

        public PlayerScore ScoreOf(PlayerData player)
        {
            if (!scores.TryGetValue(player, out var score)) scores[player] = score = new PlayerScore { player = player };
            return score;
        }

        // The first round of a new game: scores cleared, straight to the draft.
        public void StartGame()
        {
            scores.Clear();
            networkVariables.roundIndex.Value = 0;
            networkVariables.isInFinishMode.Value = false;
            StartSelection();
        }

        // roundIndex counts races: it goes up as each race starts.
        // Draft: one card per player plus one, each player picks through the selection menu.
        public void StartSelection()
        {
            SetState(GameState.Selection);
            foreach (var p in Players)
            {
                p.placedObstacle.Value = false;
                p.isLastObstaclePositionSet.Value = false;
            }
            (draft, draftAffixes) = ObstacleManager.instance.GetRandomObstaclesDescriptions(false, Players.Count + 1);
            var menu = ObstacleSelectionMenu.instance;
            if (menu) menu.Show(draft, draftAffixes);
        }

        // Called by the selection menu once every player holds a card.
        public void OnSelectionDone() => Run(WaitAndGoToPlacingObstacles());

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator WaitAndGoToPlacingObstacles()
        {
            yield return new WaitForSeconds(1.5f);
            var menu = ObstacleSelectionMenu.instance;
            if (menu) menu.Hide();
            SetState(GameState.ObstaclePlacement);
            _hasHandledObstaclePlacementTimer = false;
            placementStart = Time.time;
            var level = LevelManager.instance.levelDefinition;
            foreach (var p in Players)
            {
                var pick = menu ? menu.PickOf(p) : null;
                // Nothing to place: that turn is over at once.
                if (!pick)
                {
                    p.placedObstacle.Value = true;
                    continue;
                }
                var slot = System.Array.IndexOf(draft.Select(d => d.Item2).ToArray(), pick);
                var spot = level.startLine ? level.startLine.transform.position + Vector3.up * 10f : Vector3.up * 10f;
                p.inputs?.SwitchCurrentActionMap("ObstaclePlacement");
                pick.Spawn(p, spot, Quaternion.identity, Vector3.one, false, slot >= 0 ? draftAffixes[slot].Item1 : 0);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator WaitAndGoToResetPlayers()
        {
            yield return new WaitForSeconds(1f);
            ResetPlayers();
            Run(StartRoundCoroutine());
        }

        // Every car back on its spawn, alive, with no checkpoint passed.
        public void ResetPlayers()
        {
            LevelManager.instance.levelDefinition.ResetCheckPoints();
            foreach (var p in Players)
            {
                p.isDead.Value = false;
                p.finishedRace.Value = false;
                p.IsSpectating = false;
                p.inputs?.SwitchCurrentActionMap("Player");
                PlacePlayerAtSpawn(p, true);
            }
        }

        // Intro, then a three-second countdown whose end every client learns from SendStartTimeClientRpc.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator StartRoundCoroutine()
        {
            SetState(GameState.CountdownToNextRace);
            yield return new WaitForSeconds(1f);
            SendStartTimeClientRpc(TimeUtils.CurrentTimeOnServerSec, 3.0);
            yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(1f);
            networkVariables.roundIndex.Value = Round + 1;
            SetState(GameState.Racing);
        }

        [ClientRpc]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendStartTimeClientRpc(double serverTime, double offsetSeconds)
        {
            raceStartTime = serverTime + offsetSeconds;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator WaitAndGoToScoreBoard()
        {
            yield return new WaitForSeconds(2f);
            SetState(GameState.LeaderboardAndOpponentCredits);
            var board = ScoreBoardMenu.instance;
            if (board) board.Show();
        }

        // Called by the score board when its count is done: the next round, or the final results.
        public void OnScoreBoardDone()
        {
            if (State != GameState.LeaderboardAndOpponentCredits) return;
            var rules = networkVariables.currentGameRules.Value;
            bool over = Round >= rules.roundCount || scores.Values.Any(s => s.Total >= rules.pointsToWin);
            if (over)
            {
                SetState(GameState.EndGame);
                networkVariables.isInFinishMode.Value = true;
                var ranking = Players.OrderByDescending(p => ScoreOf(p).Total).ToList();
                var menu = InGameMenu.instance;
                if (menu) menu.ShowEndGame(30f, ranking);
                var platform = LevelManager.instance.levelDefinition.endGamePlatform;
                if (platform) platform.Animate(ranking);
                return;
            }
            SetState(GameState.CountdownToNextRound);
            Run(NextRound());
        }

        IEnumerator NextRound()
        {
            yield return new WaitForSeconds(2f);
            StartSelection();
        }

        public void PlacePlayerAtSpawn(PlayerData player, bool regulate)
        {
            var level = LevelManager.instance ? LevelManager.instance.levelDefinition : null;
            var spawner = level && level.startLine ? level.startLine.GetComponentInChildren<RandomPositionPlayerSpawner>(true) : null;
            if (!spawner || !player.controller) return;
            var spot = spawner.GetSpawnPoint(player.playerIndex.Value);
            player.controller.gameObject.SetActive(true);
            player.controller.Teleport(spot.position, spot.rotation, spot.forward, Vector3.zero, Vector3.zero);
            if (regulate) player.ClearCheckpoints();
        }

        public void OnPlayerFinished(PlayerData player)
        {
            if (State != GameState.Racing || player.finishedRace.Value || player.isDead.Value) return;
            player.finishedRace.Value = true;
            ScoreOf(player).Add(Round, ScoreReason.Finish, Mathf.Max(1, Players.Count(p => !p.finishedRace.Value) + 1));
        }

        // A kill by an obstacle scores for the obstacle's owner.
        public void OnPlayerDied(PlayerData player, Obstacle killer)
        {
            player.IsSpectating = true;
            ScoreOf(player).Add(Round, ScoreReason.Death, 0);
            if (killer && killer.playerInfos && killer.playerInfos != player) ScoreOf(killer.playerInfos).Add(Round, ScoreReason.Kill, 1);
        }

        private void Update()
        {
            if (!networkVariables) return;
            var level = LevelManager.instance ? LevelManager.instance.levelDefinition : null;
            if (State == GameState.ObstaclePlacement && Players.Count > 0)
            {
                var rules = networkVariables.currentGameRules.Value;
                if (rules.obstaclePlacementTimerSec > 0 && !_hasHandledObstaclePlacementTimer && Time.time - placementStart > rules.obstaclePlacementTimerSec)
                {
                    _hasHandledObstaclePlacementTimer = true;
                    foreach (var p in Players) if (p.currentObstacle) p.currentObstacle.ForcePlaceObstacle();
                }
                if (Players.All(p => p.placedObstacle.Value))
                {
                    SetState(GameState.CountdownToNextRace);
                    Run(WaitAndGoToResetPlayers());
                }
            }
            if (State != GameState.Racing || !level) return;
            if (Players.Count > 0 && Players.All(p => p.isDead.Value || p.finishedRace.Value))
            {
                SetState(GameState.POST_GAME);
                Run(WaitAndGoToScoreBoard());
            }
        }

        void Run(IEnumerator routine)
        {
            if (phase != null) StopCoroutine(phase);
            phase = StartCoroutine(routine);
        }
    }

    public class PlayerManager : MonoBehaviour
    {
        public static PlayerManager instance;
        public List<PlayerData> players = GameManager.Players;

        private void Awake() => instance = this;
    }
}
