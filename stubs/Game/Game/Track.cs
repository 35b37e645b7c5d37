// Stand-in for the game's level loading (Game.SceneManager) and track parts: start and finish lines, checkpoints and the final podium.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Game.Levels;
using Player;
using UnityEngine;

namespace Game
{
    public class SceneManager : MonoBehaviour
    {
        public static SceneManager instance;

        private void Awake() => instance = this;

        // The level's scene, then its LevelDefinition.Init; the ghost of the level is asked for on the way.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadLevel(Level selectedLevel)
        {
            LevelManager.instance.currentLevel = selectedLevel;
            if (GameManager.instance) GameManager.instance.SetState(GameManager.GameState.LOADING);
            if (Menus.InGameMenu.instance) Menus.InGameMenu.instance.StartTransition(selectedLevel.name, Color.white, true, 0.5f, 1f, 0.5f);
            PlayerGhostUtils.LoadGameGhost(selectedLevel.name, result => LevelManager.instance.ghost = result.Item1 ? result.Item2 : null);
            LoadAsyncScene(selectedLevel.sceneName, () =>
            {
                var definition = FindObjectOfType<LevelDefinition>();
                if (definition) definition.Init();
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadAsyncScene(string sceneName, Action onComplete) => StartCoroutine(Load(sceneName, onComplete));

        IEnumerator Load(string sceneName, Action onComplete)
        {
            var op = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName);
            if (op == null) yield break;
            while (!op.isDone) yield return null;
            onComplete?.Invoke();
        }
    }

    public class StartLine : MonoBehaviour
    {
        public Transform finishLineRootOffset;
    }

    // Crossing it with every checkpoint passed finishes the race.
    public class FinishLine : MonoBehaviour
    {
        public Transform startLineRootOffset, snapShotPos;

        private void OnTriggerEnter(Collider other)
        {
            var net = other.GetComponentInParent<PlayerNetworking>();
            var player = net ? net.playerInfos : null;
            if (player && GameManager.IsRacing && player.PassedAllCheckPoints()) GameManager.instance.OnPlayerFinished(player);
        }
    }

    public class CheckPoint : MonoBehaviour
    {
        public int index;
        public GameObject splitScreenGates;
        readonly HashSet<PlayerData> passed = new HashSet<PlayerData>();

        public bool HasPassedCheckPoint(PlayerData player) => passed.Contains(player);

        // Marks this gate in the player's list with the time it was passed (0 means not passed).
        public void Pass(PlayerData player)
        {
            passed.Add(player);
            var level = LevelManager.instance ? LevelManager.instance.levelDefinition : null;
            int i = level ? level.checkpoints.IndexOf(this) : -1;
            if (i >= 0 && i < player.passedCheckPoints.Count) player.passedCheckPoints[i] = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public void Reset() => passed.Clear();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTriggerEnter(Collider other)
        {
            var net = other.GetComponentInParent<PlayerNetworking>();
            var player = net ? net.playerInfos : null;
            if (!player || !GameManager.IsRacing || HasPassedCheckPoint(player)) return;
            Pass(player);
            if (player.controller && player.controller.effects) player.controller.effects.PassCheckPoint();
        }
    }

    // The final podium: the best three cars are raised onto its steps.
    public class EndGamePlatform : MonoBehaviour
    {
        public Transform[] podiumPositions = new Transform[0];
        public bool animating;

        public void Animate(List<PlayerData> ranking) => StartCoroutine(AnimateEndRoutine(ranking));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator AnimateEndRoutine(List<PlayerData> ranking)
        {
            animating = true;
            yield return new WaitForSeconds(1f);
            for (int i = 0; i < ranking.Count && i < podiumPositions.Length; i++)
                if (ranking[i].controller) ranking[i].controller.Teleport(podiumPositions[i].position, podiumPositions[i].rotation, podiumPositions[i].forward, Vector3.zero, Vector3.zero);
            yield return new WaitForSeconds(2f);
            animating = false;
        }
    }
}
