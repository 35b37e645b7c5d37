/*
 * Tests a plug-in that shortens intermission waits, run in the shared host. Start-up tests check
 * the config file it writes, its French log lines that count the waits found in each game
 * coroutine, and how many Harmony patches it owns. Runs plays one round without the plug-in's
 * patches and one with them, records on the game clock how long each phase lasts, and Shortened
 * compares the two. Second starts another copy of the plug-in in a temporary game folder,
 * optionally after patching the game itself, then puts back the live copy's statics, and its
 * patches if they went. Labels samples score labels frame by frame to check their layout and
 * durations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Unity.Mono.Bootstrap;
using Game;
using Game.Levels;
using Game.Scores;
using HarmonyLib;
using LanleVo.FastIntermissions;
using Menus;
using Menus.UI;
using UI;
using UI.ScoreBoard;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static LanleVo.Tests.Shared;
using Spans = System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<float>>;

namespace LanleVo.Tests
{
    /// <summary>
    /// Tests in one collection never run in parallel, which matters here because Runs and Second
    /// unpatch, repatch and change global paths.
    /// </summary>
    [Collection("Host")]
    public class FastIntermissionsTests
    {
        /// <summary>
        /// The GUID names both the config file and the Harmony owner that Patches counts.
        /// </summary>
        const string Guid = FastIntermissionsPlugin.PluginGuid;
        readonly HostFixture host;

        public FastIntermissionsTests(HostFixture host) => this.host = host;

        [Fact]
        public void StartsWithItsSettingsAndEveryTimingFound()
        {
            var cfg = File.ReadAllLines(Path.Combine(Paths.ConfigPath, Guid + ".cfg"));
            foreach (var line in new[] { "[General]", "Enabled = true", "[Speed]", "ScoreBoardMultiplier = 2", "IntermissionMultiplier = 2.5", "TransitionMultiplier = 2",
                "[FinalResults]", "MaximumDurationSeconds = 12", "[Migration]", "ScoreBoardDefaultV011Applied = true" })
                Assert.Contains(line, cfg);
            string log = host.Log;
            // For each group of waits, the count found must equal the count expected.
            foreach (var (name, n) in new[] { ("Durées des libellés de points", 4), ("Pauses du décompte des points", 13), ("Pause avant le classement", 1),
                ("Attente après le placement des objets", 1), ("Pause après le choix des objets", 1), ("Pauses d'introduction de la manche", 4), ("Animation du podium final", 2) })
                Assert.Contains($"{name} : {n} temporisation(s) trouvée(s), {n} attendue(s).", log);
            Assert.Contains("Fast Intermissions 0.1.2 chargé : classement x2, intermanches x2.5, transitions x2.", log);
            Assert.DoesNotContain("Fast Intermissions désactivé", log);
            Assert.DoesNotContain("Secret Placements", log);
            // The live copy's patches across all patched methods.
            Assert.Equal(15, Patches());
        }

        // Disabled, with settings out of range or not finite: those are clamped and written back all the same.
        [Fact]
        public void DisabledPatchesNothingAndSaysSoAndBadSettingsAreClampedAndWrittenBackWithTheMigrationFlag()
        {
            // The count is taken before the disabled copy starts; getting the same count while
            // that copy exists means it added none and removed none.
            int live = Patches();
            // The expected lines below show 3 becoming 2, NaN and 0.5 becoming 1, and Infinity
            // becoming 30.
            var (log, cfg, patches) = Second("[General]\nEnabled = false\n[Speed]\nScoreBoardMultiplier = 3\nIntermissionMultiplier = NaN\nTransitionMultiplier = 0.5\n"
                + "[FinalResults]\nMaximumDurationSeconds = Infinity\n");
            Assert.Contains("Accélération des intermanches désactivée par la configuration.", log);
            // A disabled copy logs no wait counts, as it does not search the coroutines.
            Assert.DoesNotContain("temporisation", log);
            Assert.Equal(live, patches);
            foreach (var line in new[] { "ScoreBoardMultiplier = 2", "IntermissionMultiplier = 1", "TransitionMultiplier = 1", "MaximumDurationSeconds = 30", "ScoreBoardDefaultV011Applied = true" })
                Assert.Contains(line, cfg.Split('\n'));
        }

        [Fact]
        public void ScoreBoardWaitsAndLabelsRunAtTheScoreMultiplier()
        {
            // The first use of Runs plays both games; later tests reuse the recorded spans.
            var (native, fast) = Runs.Value;
            Shortened(native, fast, "score board", 2f, 13);
            // Label durations vary, so both the longest and the shortest label must shrink by the
            // multiplier.
            Shortened(native, fast, "label", 2f, 1, l => l.Max());
            Shortened(native, fast, "label", 2f, 1, l => l.Min());
        }

        [Fact]
        public void IntermissionsTransitionsAndFinalResultsAreShortened()
        {
            var (native, fast) = Runs.Value;
            Shortened(native, fast, "transition", 2f, 3, l => l.Max());
            Shortened(native, fast, "after selection", 2.5f, 1);
            Shortened(native, fast, "after placement and intro", 2.5f, 5);
            Shortened(native, fast, "before score board", 2.5f, 1);
            Shortened(native, fast, "podium", 2.5f, 2);
            // Without the plug-in the final results last about 30 s; with it they stop at the 12 s
            // cap.
            Assert.InRange(native["final results"][0], 29.95f, 30.05f);
            Assert.InRange(fast["final results"][0], 11.95f, 12.05f);
        }

        [Fact]
        public void AGameWhoseCoroutineHoldsAnotherNumberOfWaitsKeepsNoPatch()
        {
            // A transpiler at Priority.First runs on the score-board coroutine before the plug-in
            // looks, so it finds two waits instead of one.
            var (log, _, patches) = Second("", game => game.Patch(MoveNext(typeof(GameManager), "WaitAndGoToScoreBoard"),
                transpiler: new HarmonyMethod(typeof(FastIntermissionsTests).GetMethod(nameof(OneMoreWait), All)) { priority = Priority.First }));
            Assert.Contains("Pause avant le classement : 2 temporisation(s) trouvée(s), 1 attendue(s).", log);
            Assert.Contains("Fast Intermissions désactivé : version du jeu incompatible ou patch incomplet.", log);
            Assert.DoesNotContain("chargé", log);
            // Zero means no patch owned by the GUID is left at all, which is the case where Second
            // restarts the live copy.
            Assert.Equal(0, patches);
        }

        [Fact]
        public void ScoreLabelsAreCompactOnBoardsOfFourRowsOrFewerAndShortOnLongSequences()
        {
            GameFlow.MainMenu();
            GameFlow.Lobby(2);
            GameFlow.LoadLevel("Snake");
            var board = ScoreBoardMenu.instance;
            var rows = board.playersScoreElements;
            Assert.Equal(4, rows.Length);
            GameFlow.Draft();
            GameFlow.Place();
            GameFlow.Race();
            // Seven chunks shown this round make player 1's sequence long: each of its labels lasts 1.8 s / 2.
            var gm = GameManager.instance;
            // Kill entries added for this round's index show on player 1's board row.
            for (int i = 0; i < 7; i++) gm.ScoreOf(GameManager.Players[0]).Add(gm.networkVariables.roundIndex.Value, ScoreReason.Kill, 0);
            var four = Labels(GameFlow.ScoreBoard);
            Assert.NotEmpty(four);
            Assert.All(four, l => Assert.True(l.compact));
            Assert.All(four.Where(l => l.row == rows[0].labelsHolder), l => Assert.Equal(0.9f, l.lifetime, 4));
            // Player 2's row holds labels of two lifetimes, 0.15 and 1.5.
            Assert.Equal(new[] { 0.15f, 1.5f }, four.Where(l => l.row == rows[1].labelsHolder).Select(l => l.lifetime).Distinct().Order());
            // After the board, every label, inactive ones included, has autosizing off.
            Assert.All(UnityEngine.Object.FindObjectsOfType<FloatingTextLabel>(true), l => Assert.False(l.label.enableAutoSizing));
            // The labels' block sits 12 units above the checkpoint indicators.
            float Y(RectTransform rect, Func<IEnumerable<float>, float> pick)
            {
                var corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                // World corners are taken into row 0's local space, so heights compare within one
                // frame of reference.
                return pick(corners.Select(c => rows[0].transform.InverseTransformPoint(c).y));
            }
            float top = Y(rows[0].checkPointIndicatorsHolder, Enumerable.Max) + 12f;
            Assert.InRange(Y(rows[0].labelsHolder, Enumerable.Min), top - 0.1f, top + 0.1f);

            // Eight rows, as a mod for more players brings them.
            board.playersScoreElements = rows.Concat(rows.Select(r => UnityEngine.Object.Instantiate(r, r.transform.parent))).ToArray();
            List<(Transform row, float lifetime, bool compact)> eight;
            try { eight = Labels(GameFlow.Round); }
            finally
            {
                foreach (var r in board.playersScoreElements.Skip(4)) UnityEngine.Object.Destroy(r.gameObject);
                board.playersScoreElements = rows;
            }
            Assert.NotEmpty(eight);
            Assert.All(eight, l => Assert.False(l.compact));
            // The layout component is internal, so it is found by name.
            var layout = typeof(FastIntermissionsPlugin).Assembly.GetType("LanleVo.FastIntermissions.FastNativeScoreLayout");
            // With eight rows the compact layout stays off on the original four rows too.
            Assert.All(rows.Take(4), r => Assert.False(((Behaviour)r.labelsHolder.GetComponent(layout)).enabled));
        }

        [Fact]
        public void DurationsOnlyShrinkNeverBelowTwoHundredthsAndFinalResultsUnderTheCapStay()
        {
            float Scale(string name, float value) => (float)typeof(FastIntermissionsPlugin).GetMethod(name, All).Invoke(null, new object[] { value });
            // Score delays are halved but not below 0.02: 0.03 gives 0.015 raised to 0.02, while
            // 0.01, 0 and -1, already under the floor, come back unchanged.
            Assert.Equal(new[] { 0.5f, 0.02f, 0.01f, 0f, -1f }, new[] { 1f, 0.03f, 0.01f, 0f, -1f }.Select(v => Scale("ScaleScoreDelay", v)));
            // Intermission delays divide by 2.5: 1 becomes 0.4.
            Assert.Equal(0.4f, Scale("ScaleIntermissionDelay", 1f), 5);
            GameFlow.MainMenu();
            var menu = InGameMenu.instance;
            menu.ShowEndGame(5f, new List<Player.PlayerData>());
            // A countdown under the 12 s cap is kept as given, and one over it is cut to 12.
            Assert.Equal(5f, menu.endGameTimeLeft);
            menu.ShowEndGame(20f, new List<Player.PlayerData>());
            Assert.Equal(12f, menu.endGameTimeLeft);
            // The end-game screen is closed by hand so later tests start without it.
            menu.endGameTimeLeft = 0f;
            menu.endGameRoot.SetActive(false);
        }

        // An unpatched game, then the same with the plug-in's patches: how long each phase lasts on the game clock.
        static readonly Lazy<(Spans native, Spans fast)> Runs = new Lazy<(Spans, Spans)>(() =>
        {
            Spans native = null;
            // Only patches owned by the GUID are removed; the finally block reapplies them even if
            // the unpatched game throws.
            new Harmony(Guid).UnpatchAll(Guid);
            try { native = OneRoundGame(true); }
            finally { Restart(); }
            return (native, OneRoundGame(false));
        });

        static Spans OneRoundGame(bool native)
        {
            GameFlow.MainMenu();
            GameFlow.Lobby(2);
            // What a test before left showing (a transition, final results, a score board) ends first.
            GameFlow.RunUntil(() => InGameMenu.instance.transition.alpha == 0f && !InGameMenu.instance.endGameRoot.activeSelf && !ScoreBoardMenu.instance.isCounting, 1800);
            var rules = GameManager.instance.networkVariables.currentGameRules;
            var saved = rules.Value;
            // The with expression copies the rules with one round; the saved value goes back in
            // the finally block.
            rules.Value = saved with { roundCount = 1 };
            var spans = new Spans();
            // Open spans by key: a rising condition stores the start time, a falling one closes it
            // and appends the duration under the span's name.
            var open = new Dictionary<object, float>();
            void Track(object key, string name, bool on)
            {
                // TryAdd keeps the first start while a condition stays true frame after frame.
                if (on) open.TryAdd(key, Time.time);
                else if (open.Remove(key, out float since)) (spans.TryGetValue(name, out var l) ? l : spans[name] = new List<float>()).Add(Time.time - since);
            }
            void Sample()
            {
                var gm = GameManager.instance;
                var board = ScoreBoardMenu.instance;
                var menu = InGameMenu.instance;
                var level = LevelManager.instance.levelDefinition;
                Track("t", "transition", menu.transition.alpha > 0f);
                // The selection span starts only once every player has picked an object.
                Track("s", "after selection", gm.State == GameManager.GameState.Selection && GameManager.Players.All(p => ObstacleSelectionMenu.instance.PickOf(p)));
                Track("c", "after placement and intro", gm.State == GameManager.GameState.CountdownToNextRace);
                Track("b", "before score board", gm.State == GameManager.GameState.POST_GAME && !board.isCounting);
                Track("n", "score board", board.isCounting);
                Track("p", "podium", level && level.endGamePlatform && level.endGamePlatform.animating);
                Track("f", "final results", menu.endGameRoot.activeSelf);
                // Inactive labels are found too, so a label going inactive closes its span; each
                // label is its own key, so overlapping labels are timed separately.
                foreach (var label in Resources.FindObjectsOfTypeAll<FloatingTextLabel>()) Track(label, "label", label.gameObject.activeInHierarchy);
            }
            // Sample runs at the end of every frame driven while the round plays.
            FrameDriver.FrameEnded += Sample;
            try
            {
                GameFlow.LoadLevel("Snake");
                GameFlow.Results();
                var menu = InGameMenu.instance;
                // The patched game's results are waited out, with a limit of 900.
                if (!native) GameFlow.RunUntil(() => !menu.endGameRoot.activeSelf, 900);
                else
                {
                    // Not waited out: its time shown so far plus what its own countdown has left, then closed.
                    spans["final results"] = new List<float> { Time.time - open["f"] + menu.endGameTimeLeft };
                    menu.endGameTimeLeft = 0f;
                    menu.endGameRoot.SetActive(false);
                }
            }
            finally
            {
                FrameDriver.FrameEnded -= Sample;
                rules.Value = saved;
            }
            return spans;
        }

        // The fast span is the native one divided by the multiplier, give or take a frame per wait.
        static void Shortened(Spans native, Spans fast, string name, float by, int waits, Func<List<float>, float> pick = null)
        {
            pick ??= l => l[0];
            // The slack is a sixtieth of a second per wait plus two: 13 waits allow 15 / 60 = 0.25
            // s either way.
            float expected = pick(native[name]) / by, slack = (waits + 2) / 60f;
            Assert.InRange(pick(fast[name]), expected - slack, expected + slack);
        }

        // The labels showing in each frame of `run`: their row, duration, and whether the compact layout holds them.
        static List<(Transform row, float lifetime, bool compact)> Labels(Action run)
        {
            var seen = new List<(Transform, float, bool)>();
            void Sample()
            {
                // Only active labels are found, so each frame records the labels on screen.
                foreach (var l in UnityEngine.Object.FindObjectsOfType<FloatingTextLabel>())
                {
                    var e = l.GetComponent<LayoutElement>();
                    // Compact means autosizing from 16, a layout height of 20 to 60, a maximum
                    // font of that height minus 8 held between 16 and 34, and an 8-unit left
                    // inset: a height of 30 gives a maximum of 22.
                    seen.Add((l.transform.parent, l.lifetime, l.label.enableAutoSizing && l.label.fontSizeMin == 16f && e && e.preferredHeight >= 20f && e.preferredHeight <= 60f
                        && l.label.fontSizeMax == Mathf.Clamp(e.preferredHeight - 8f, 16f, 34f) && l.label.rectTransform.offsetMin == new Vector2(8f, 0f)));
                }
            }
            FrameDriver.FrameEnded += Sample;
            try { run(); }
            finally { FrameDriver.FrameEnded -= Sample; }
            return seen;
        }

        // A second copy of the plug-in started through its own Awake in another game folder (its own config and log), `game`
        // patching the game first; then the game, the live copy's statics and (if they went) its patches are put back.
        static (string log, string cfg, int patches) Second(string cfg, Action<Harmony> game = null)
        {
            // Writable statics are saved because the second copy's Awake writes them and the live
            // copy still reads them afterwards.
            var statics = typeof(FastIntermissionsPlugin).GetFields(All).Where(f => f.IsStatic && !f.IsInitOnly && !f.IsLiteral).ToDictionary(f => f, f => f.GetValue(null));
            string root = Paths.GameRootPath, temp = Directory.CreateTempSubdirectory("lanlevo-fi-").FullName;
            var gamePatches = new Harmony("lanlevo.tests.fastintermissions");
            var holder = new GameObject("FastIntermissions 2");
            try
            {
                // Moving the game root moves the config and BepInEx folders into the temporary
                // folder, so the second copy writes its own config and log there.
                Paths.SetGameRootPath(temp);
                Directory.CreateDirectory(Paths.ConfigPath);
                string file = Path.Combine(Paths.ConfigPath, Guid + ".cfg");
                File.WriteAllText(file, cfg);
                // The game's own patches go in before the plug-in starts, so it inspects the
                // changed coroutine.
                game?.Invoke(gamePatches);
                holder.AddComponent<FastIntermissionsPlugin>();
                // Everything is read while the second copy still exists.
                return (File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")), File.ReadAllText(file), Patches());
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(holder);
                // Only the test's own Harmony ID is unpatched, leaving the plug-in's patches as
                // they are.
                gamePatches.UnpatchAll(gamePatches.Id);
                Paths.SetGameRootPath(root);
                foreach (var f in statics) f.Key.SetValue(null, f.Value);
                // The live copy is restarted only when no patch owned by the GUID is left.
                if (Patches() == 0) Restart();
                Directory.Delete(temp, true);
            }
        }

        // The live plug-in's own start-up again (its settings are bound already): patches everything anew.
        static void Restart() => typeof(FastIntermissionsPlugin).GetMethod("Awake", All).Invoke(UnityChainloader.Instance.Plugins[Guid].Instance, null);

        /// <summary>
        /// Counts prefixes, postfixes, transpilers and finalizers owned by the GUID across every
        /// patched method.
        /// </summary>
        static int Patches() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .Sum(i => new[] { i.Prefixes, i.Postfixes, i.Transpilers, i.Finalizers }.Sum(l => l.Count(p => p.owner == Guid)));

        /// <summary>
        /// Finds the nested type whose name holds "&lt;routine&gt;" and returns its MoveNext, which
        /// runs the coroutine's steps.
        /// </summary>
        static MethodBase MoveNext(Type type, string routine) => AccessTools.Method(type.GetNestedTypes(All).First(t => t.Name.Contains("<" + routine + ">")), "MoveNext");

        // The game's coroutine with one wait more: `new WaitForSeconds(1f)` made and dropped first thing.
        static IEnumerable<CodeInstruction> OneMoreWait(IEnumerable<CodeInstruction> code) => new[]
        {
            new CodeInstruction(OpCodes.Ldc_R4, 1f),
            new CodeInstruction(OpCodes.Newobj, AccessTools.Constructor(typeof(WaitForSeconds), new[] { typeof(float) })),
            new CodeInstruction(OpCodes.Pop),
        }.Concat(code);
    }
}
