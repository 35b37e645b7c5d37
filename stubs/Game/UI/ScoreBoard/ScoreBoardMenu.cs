// Stand-in for the game's score board: the round's points counted row by row (the waits and label durations 009 counts).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game;
using Game.Scores;
using UnityEngine;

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
            int Sum(PlayerScoreElement row, ScoreReason reason) => row.score.GetChunks(round).Where(c => c.reason == reason).Sum(c => c.points);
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
                int points = Sum(row, ScoreReason.Finish);
                if (points > 0) FloatingTextLabelGenerator.Generate("+" + points, row.labelsHolder, FinishColor, 3f);
            }
            yield return new WaitForSeconds(0.6f);
            foreach (var row in rows)
                row.Animate(row.shownScore, row.shownScore + Sum(row, ScoreReason.Finish), max, FinishColor, true, true, 0.8f);
            yield return new WaitForSeconds(0.8f);
            foreach (var row in rows)
            {
                int kills = Sum(row, ScoreReason.Kill);
                if (kills > 0) FloatingTextLabelGenerator.Generate("+" + kills, row.labelsHolder, KillColor, 3f);
            }
            yield return new WaitForSeconds(0.6f);
            foreach (var row in rows)
                row.Animate(row.shownScore, row.shownScore + Sum(row, ScoreReason.Kill), max, KillColor, true, true, 0.8f);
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
