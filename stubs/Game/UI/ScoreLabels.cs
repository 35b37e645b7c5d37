// Stand-in for the game's score UI parts: score rows and indicators, floating labels and their generator, the sliding layout.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Game;
using Game.Scores;
using TMPro;
using UnityEngine;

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
