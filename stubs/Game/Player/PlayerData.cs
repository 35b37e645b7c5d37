// Stand-in for the game's player objects: PlayerData (identity, colours, race and placement state), PlayerNetworking, the obstacle hand and the time-trial ghost loader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game;
using Game.Levels;
using Obstacles;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    public class PlayerData : NetworkBehaviour
    {
        [Serializable]
        public class RoundSaveData
        {
            public ObstacleDescription placedObstacle;
        }

        public NetworkVariable<int> playerIndex = new NetworkVariable<int>();
        public NetworkVariable<Color> primaryColor = new NetworkVariable<Color>(Color.white), secondaryColor = new NetworkVariable<Color>(Color.black);
        public NetworkVariable<bool> isDead = new NetworkVariable<bool>(), finishedRace = new NetworkVariable<bool>();
        public NetworkVariable<bool> placedObstacle = new NetworkVariable<bool>(), isLastObstaclePositionSet = new NetworkVariable<bool>();
        public NetworkVariable<Vector3> lastObstaclePosition = new NetworkVariable<Vector3>();
        public string DisplayNameRaw { get; set; } = "Player";
        public int LocalIndex { get; set; }
        public bool IsSpectating { get; set; }
        public SphereCarController controller;
        public PlayerNetworking playerNetworking;
        public PlayerObstacleHandNetworking playerObstacleHandNetworking;
        public PlayerInput inputs;
        public InputDevice device;
        public List<ulong> passedCheckPoints = new List<ulong>();
        public Obstacle currentObstacle;
        public RoundSaveData currentRoundSaveData = new RoundSaveData();

        // The next racer still driving, watched once this one is dead or through.
        public PlayerData GetCurrentSpectator() =>
            GameManager.Players.FirstOrDefault(p => p && p != this && !p.isDead.Value && !p.finishedRace.Value);

        // A local player puts the held card down with the placement map's Place action.
        private void Update()
        {
            var place = currentObstacle && inputs && inputs.actions ? inputs.actions.FindAction("ObstaclePlacement/Place") : null;
            if (place != null && place.WasPressedThisFrame()) currentObstacle.ForcePlaceObstacle();
        }

        // The player's own controls, as the lobby hands them over.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitInputs(PlayerInput playerInput, InputDevice inputDevice)
        {
            inputs = playerInput;
            device = inputDevice;
        }

        // One zero (not passed) per checkpoint of the level.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearCheckpoints()
        {
            passedCheckPoints.Clear();
            var level = LevelManager.instance ? LevelManager.instance.levelDefinition : null;
            if (level) passedCheckPoints.AddRange(level.checkpoints.Select(_ => 0ul));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PassedAllCheckPoints() => passedCheckPoints.All(t => t != 0);

        public void BindToObstacle(Obstacle obstacle)
        {
            currentObstacle = obstacle;
            if (playerObstacleHandNetworking) playerObstacleHandNetworking.Show();
        }

        public void UnBindFromObstacle()
        {
            currentObstacle = null;
            if (playerObstacleHandNetworking) playerObstacleHandNetworking.Hide();
        }

        // The held obstacle goes down where it is: this player's turn is over.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceObstacle(Obstacle obstacle, bool inScene)
        {
            obstacle.OnPlace(inScene);
            currentRoundSaveData.placedObstacle = obstacle.description;
            lastObstaclePosition.Value = obstacle.transform.position;
            isLastObstaclePositionSet.Value = true;
            UnBindFromObstacle();
            placedObstacle.Value = true;
        }

        public void Die(Obstacle killer, bool silent)
        {
            if (isDead.Value || finishedRace.Value) return;
            isDead.Value = true;
            if (controller) controller.sphereRigidbody.velocity = Vector3.zero;
            if (GameManager.instance) GameManager.instance.OnPlayerDied(this, killer);
        }
    }

    public class PlayerNetworking : NetworkBehaviour
    {
        public PlayerData playerInfos;
        public SphereCarController carController;
    }

    // The card a player holds over the track while placing.
    public class PlayerObstacleHandNetworking : NetworkBehaviour
    {
        public bool IsHandVisible { get; private set; }

        public void Show() => IsHandVisible = true;
        public void Hide() => IsHandVisible = false;
    }

    public static class PlayerGhostUtils
    {
        [Serializable]
        public class PlayerGhost
        {
            public string levelName;
        }

        // The stored ghosts by level name (what the game's ghost store would answer; a test fills it).
        public static readonly Dictionary<string, PlayerGhost> Saved = new Dictionary<string, PlayerGhost>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadGameGhost(string levelName, Action<(bool, PlayerGhost)> loadedCallBack)
        {
            bool found = Saved.TryGetValue(levelName ?? "", out var ghost);
            loadedCallBack?.Invoke((found, ghost));
        }
    }
}
