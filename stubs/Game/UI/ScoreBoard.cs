// Stand-in for the game's scores and score board: PlayerScore with per-round chunks, the score rows, floating labels and the counting routine.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game;
using Game.Scores;
using Player;
using TMPro;
using UnityEngine;

namespace Game.Scores
{
    public enum ScoreDisplay { DISABLED, NORMAL, HIGHLIGHTED }

    public enum ScoreReason { Finish, Kill, Death }

    public class PlayerScoreChunk
    {
        public int roundIndex, points;
        public ScoreReason reason;
        public ScoreDisplay scoreDisplay = ScoreDisplay.NORMAL;
        public bool scoreForceDisplay;
    }

    public class PlayerScore
    {
        public PlayerData player;
        public readonly List<PlayerScoreChunk> chunks = new List<PlayerScoreChunk>();

        public int Total => chunks.Sum(c => c.points);

        public void Add(int roundIndex, ScoreReason reason, int points) =>
            chunks.Add(new PlayerScoreChunk { roundIndex = roundIndex, reason = reason, points = points });

        public IEnumerable<PlayerScoreChunk> GetChunks(int roundIndex) => chunks.Where(c => c.roundIndex == roundIndex);

        public int TotalBefore(int roundIndex) => chunks.Where(c => c.roundIndex < roundIndex).Sum(c => c.points);
    }
}

namespace UI
{
    public class PositionEase
    {
        public float damping = 0.15f, initializationFactor = 1f;
    }

    // The score shown over a player's row while it counts up.
    public class PlayerScoreIndicator : MonoBehaviour
    {
        public TMP_Text scoreLabel;
        public PositionEase positionEase = new PositionEase();
    }

    public class PlayerScoreElement : MonoBehaviour
    {
        public RectTransform labelsHolder, checkPointIndicatorsHolder;
        public PlayerScoreIndicator playerScoreIndicator;
        public TMP_Text scoreLabel;
        public PlayerScore score;
        public int shownScore;

        // Shows the score as it stood before this round.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reset(PlayerScore playerScore)
        {
            score = playerScore;
            int round = GameManager.instance ? GameManager.instance.networkVariables.roundIndex.Value : 0;
            shownScore = playerScore.TotalBefore(round);
            scoreLabel.text = shownScore.ToString();
            if (playerScoreIndicator) playerScoreIndicator.scoreLabel.text = shownScore.ToString();
        }

        // Counts the label from `from` to `to` over `duration`.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Animate(int from, int to, int maxScore, Color color, bool bump, bool playSound, float duration) =>
            StartCoroutine(Count(from, to, color, duration));

        IEnumerator Count(int from, int to, Color color, float duration)
        {
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                Show(Mathf.RoundToInt(Mathf.Lerp(from, to, t / duration)), color);
                yield return null;
            }
            Show(to, color);
        }

        void Show(int value, Color color)
        {
            shownScore = value;
            scoreLabel.text = value.ToString();
            scoreLabel.color = color;
            if (playerScoreIndicator) playerScoreIndicator.scoreLabel.text = value.ToString();
        }
    }

    // A label that floats over its parent for `duration` seconds, then goes back to the generator's pool.
    public class FloatingTextLabel : MonoBehaviour
    {
        public RectTransform mainContainer;
        public TMP_Text label;
        public float age, lifetime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(string text, Transform parent, Color color, float duration)
        {
            transform.SetParent(parent, false);
            gameObject.SetActive(true);
            label.text = text;
            label.color = color;
            age = 0f;
            lifetime = duration;
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= lifetime) FloatingTextLabelGenerator.CleanUp(this);
        }
    }

    public class FloatingTextLabelGenerator : MonoBehaviour
    {
        public static FloatingTextLabelGenerator instance;
        public FloatingTextLabel labelPrefab;
        readonly Stack<FloatingTextLabel> pool = new Stack<FloatingTextLabel>();

        private void Awake() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FloatingTextLabel Generate(string text, Transform parent, Color color, float duration)
        {
            if (!instance) return null;
            var label = instance.pool.Count > 0 ? instance.pool.Pop() : Instantiate(instance.labelPrefab);
            label.Init(text, parent, color, duration);
            return label;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CleanUp(FloatingTextLabel floatingTextLabel)
        {
            if (!instance || !floatingTextLabel) return;
            floatingTextLabel.gameObject.SetActive(false);
            floatingTextLabel.transform.SetParent(instance.transform, false);
            instance.pool.Push(floatingTextLabel);
        }
    }

    // Stacks rows top to bottom in the given order, sliding each over `duration`.
    public class FloatingLayout : MonoBehaviour
    {
        public float spacing = 90f;
        readonly Dictionary<RectTransform, (Vector2 from, Vector2 to)> moves = new Dictionary<RectTransform, (Vector2, Vector2)>();
        float elapsed, length;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reorder(List<RectTransform> order, float duration)
        {
            moves.Clear();
            for (int i = 0; i < order.Count; i++) moves[order[i]] = (order[i].anchoredPosition, new Vector2(0f, -i * spacing));
            elapsed = 0f;
            length = Mathf.Max(0.0001f, duration);
        }

        private void Update()
        {
            if (moves.Count == 0) return;
            elapsed += Time.deltaTime;
            foreach (var m in moves) if (m.Key) m.Key.anchoredPosition = Vector2.Lerp(m.Value.from, m.Value.to, Mathf.Clamp01(elapsed / length));
            if (elapsed >= length) moves.Clear();
        }
    }
}

namespace UI.ScoreBoard
{
    using UI;

    public class ScoreBoardMenu : MonoBehaviour
    {
        static readonly Color FinishColor = new Color(1f, 0.8f, 0.1f), KillColor = new Color(0.9f, 0.2f, 0.2f), TotalColor = Color.white;
        public static ScoreBoardMenu instance;
        public GameObject root;
        public PlayerScoreElement[] playersScoreElements = new PlayerScoreElement[0];
        public PlayerScoreIndicator[] playersScoreIndicators = new PlayerScoreIndicator[0];
        public FloatingLayout layout;
        public bool isCounting;

        private void Awake() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            root.SetActive(true);
            StartCoroutine(UpdateScoresRoutine());
        }

        // The round's points row by row: finishes, then kills, then the round total, then the new order.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator UpdateScoresRoutine()
        {
            isCounting = true;
            var gm = GameManager.instance;
            int round = gm.networkVariables.roundIndex.Value, max = gm.networkVariables.currentGameRules.Value.pointsToWin;
            var rows = new List<PlayerScoreElement>();
            for (int i = 0; i < playersScoreElements.Length; i++)
            {
                bool used = i < GameManager.Players.Count;
                playersScoreElements[i].gameObject.SetActive(used);
                if (used) { playersScoreElements[i].Reset(gm.ScoreOf(GameManager.Players[i])); rows.Add(playersScoreElements[i]); }
            }
            yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(0.25f);
            foreach (var row in rows)
            {
                int points = row.score.GetChunks(round).Where(c => c.reason == ScoreReason.Finish).Sum(c => c.points);
                if (points > 0) FloatingTextLabelGenerator.Generate("+" + points, row.labelsHolder, FinishColor, 3f);
            }
            yield return new WaitForSeconds(0.6f);
            foreach (var row in rows)
                row.Animate(row.shownScore, row.shownScore + row.score.GetChunks(round).Where(c => c.reason == ScoreReason.Finish).Sum(c => c.points), max, FinishColor, true, true, 0.8f);
            yield return new WaitForSeconds(0.8f);
            foreach (var row in rows)
            {
                int kills = row.score.GetChunks(round).Where(c => c.reason == ScoreReason.Kill).Sum(c => c.points);
                if (kills > 0) FloatingTextLabelGenerator.Generate("+" + kills, row.labelsHolder, KillColor, 3f);
            }
            yield return new WaitForSeconds(0.6f);
            foreach (var row in rows)
                row.Animate(row.shownScore, row.shownScore + row.score.GetChunks(round).Where(c => c.reason == ScoreReason.Kill).Sum(c => c.points), max, KillColor, true, true, 0.8f);
            yield return new WaitForSeconds(0.8f);
            foreach (var row in rows)
            {
                int deaths = row.score.GetChunks(round).Count(c => c.reason == ScoreReason.Death);
                if (deaths > 0) FloatingTextLabelGenerator.Generate("x" + deaths, row.labelsHolder, KillColor, 3f);
            }
            yield return new WaitForSeconds(0.6f);
            yield return new WaitForSeconds(0.4f);
            foreach (var row in rows)
                FloatingTextLabelGenerator.Generate(row.score.Total.ToString(), row.labelsHolder, TotalColor, 0.3f);
            yield return new WaitForSeconds(0.5f);
            if (layout) layout.Reorder(rows.OrderByDescending(r => r.score.Total).Select(r => (RectTransform)r.transform).ToList(), 1f);
            yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(0.75f);
            yield return new WaitForSeconds(2f);
            root.SetActive(false);
            yield return new WaitForSeconds(0.5f);
            isCounting = false;
            gm.OnScoreBoardDone();
        }
    }
}
