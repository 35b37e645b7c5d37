/*
 * Shortens the game's pauses between rounds, the score-board count-up, full-screen fades and the
 * final podium animation, and caps how long the final results screen stays up, by patching game
 * methods with Harmony. Awake binds and clamps four speed settings, looks up an optional placement
 * plugin, then applies every patch class nested here. Transpilers rewrite coroutine bodies so each
 * WaitForSeconds(float) gets a scaled duration, and count what they changed. Prefixes rescale
 * float arguments directly. Any count that differs from the expected one sets a shared flag, and
 * Awake then removes all patches together. The score-board patches share a layout component across
 * Show, Reset, label Init and CleanUp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
using Game;
using Game.Scores;
using HarmonyLib;
using Menus;
using UI;
using UI.ScoreBoard;
using UnityEngine;

namespace LanleVo.FastIntermissions
{
    /// <summary>
    /// The soft dependencies make BepInEx load this plugin after those plugins when they are
    /// installed, so a static Instance they expose can already be set when
    /// InitializePlacementCompatibility reads it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("lanlevo.eightplayers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("lanlevo.secretplacements", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class FastIntermissionsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "lanlevo.fastintermissions";
        public const string PluginName = "Slip & Skid - Fast Intermissions";
        public const string PluginVersion = "0.1.2";

        /// <summary>
        /// Upper bounds for each multiplier; both the config ranges and NormalizeMultiplier clamp
        /// to them.
        /// </summary>
        internal const float MaximumScoreSpeed = 2.0f;
        internal const float MaximumIntermissionSpeed = 2.5f;
        internal const float MaximumTransitionSpeed = 2.0f;

        internal static FastIntermissionsPlugin Instance;
        internal static ConfigEntry<bool> ModeEnabled;
        internal static ConfigEntry<float> ScoreSpeed;
        /// <summary>
        /// Records that the one-time rewrite of a stored 3 to 2 has already run, so a player who
        /// picks 3 later is not reset again.
        /// </summary>
        internal static ConfigEntry<bool> ScoreSpeedV011Migrated;
        internal static ConfigEntry<float> IntermissionSpeed;
        internal static ConfigEntry<float> TransitionSpeed;
        internal static ConfigEntry<float> FinalResultsDuration;

        private Harmony harmony;
        /// <summary>
        /// Reflection handles used as IL operands: the constructor is what the transpilers search
        /// for, and the three methods are the calls they insert.
        /// </summary>
        private static readonly ConstructorInfo WaitForSecondsConstructor = AccessTools.Constructor(typeof(WaitForSeconds), new[] { typeof(float) });
        private static readonly MethodInfo ScoreDelayScaler = AccessTools.Method(typeof(FastIntermissionsPlugin), nameof(ScaleScoreDelay));
        private static readonly MethodInfo IntermissionDelayScaler = AccessTools.Method(typeof(FastIntermissionsPlugin), nameof(ScaleIntermissionDelay));
        private static readonly MethodInfo PlacementWaitFactory = AccessTools.Method(typeof(FastIntermissionsPlugin), nameof(WaitAfterPlacement));
        /// <summary>
        /// Set by LogPatchResult while PatchAll runs the transpilers, and read by Awake right after
        /// PatchAll returns.
        /// </summary>
        private static bool patchValidationFailed;
        /// <summary>
        /// Reflection handles into the optional placement plugin, filled by
        /// InitializePlacementCompatibility and polled by WaitAfterPlacement at runtime.
        /// </summary>
        private static MonoBehaviour secretPlacements;
        private static FieldInfo serverRevealPending;
        private static FieldInfo clientRevealPending;
        private static PropertyInfo secretRuleEnabled;
        /// <summary>
        /// True only when the placement plugin type exists but its members could not be resolved;
        /// the post-placement wait then keeps its native length.
        /// </summary>
        private static bool preserveNativePlacementDelay;

        private void Awake()
        {
            // Instance must be set first, because LogPatchResult and
            // InitializePlacementCompatibility log through Instance.Logger.
            Instance = this;
            ModeEnabled = Config.Bind("General", "Enabled", true, "Active l'accélération des animations et pauses entre les manches.");
            ScoreSpeed = Config.Bind("Speed", "ScoreBoardMultiplier", MaximumScoreSpeed, new ConfigDescription("Vitesse du décompte des points, limitée à x2 pour préserver la lisibilité du classement.", new AcceptableValueRange<float>(1f, MaximumScoreSpeed)));
            ScoreSpeedV011Migrated = Config.Bind("Migration", "ScoreBoardDefaultV011Applied", false, "Indique que l'ancien réglage par défaut x3 a été ramené une fois à x2.");
            // Runs once per config file: a stored score speed of exactly 3 becomes 2. Any other
            // value is left alone, and the flag is saved either way.
            if (!ScoreSpeedV011Migrated.Value)
            {
                if (Math.Abs(ScoreSpeed.Value - 3f) < 0.0001f) ScoreSpeed.Value = 2f;
                ScoreSpeedV011Migrated.Value = true;
                Config.Save();
            }
            IntermissionSpeed = Config.Bind("Speed", "IntermissionMultiplier", MaximumIntermissionSpeed, new ConfigDescription("Vitesse des pauses automatiques entre course, classement, placement et manche suivante.", new AcceptableValueRange<float>(1f, MaximumIntermissionSpeed)));
            TransitionSpeed = Config.Bind("Speed", "TransitionMultiplier", MaximumTransitionSpeed, new ConfigDescription("Vitesse des fondus et transitions plein écran.", new AcceptableValueRange<float>(1f, MaximumTransitionSpeed)));
            FinalResultsDuration = Config.Bind("FinalResults", "MaximumDurationSeconds", 12f, new ConfigDescription("Durée maximale de l'écran final. 30 conserve la durée native.", new AcceptableValueRange<float>(3f, 30f)));
            // Values read from the file are clamped again, so NaN or infinity becomes 1 and
            // anything outside 1..maximum is pulled to the nearest bound before it is logged or
            // used.
            ScoreSpeed.Value = NormalizeMultiplier(ScoreSpeed.Value, MaximumScoreSpeed);
            IntermissionSpeed.Value = NormalizeMultiplier(IntermissionSpeed.Value, MaximumIntermissionSpeed);
            TransitionSpeed.Value = NormalizeMultiplier(TransitionSpeed.Value, MaximumTransitionSpeed);
            if (float.IsNaN(FinalResultsDuration.Value) || float.IsInfinity(FinalResultsDuration.Value)) FinalResultsDuration.Value = 12f;
            Config.Save();

            // When the mode is disabled, nothing is patched and the placement lookup is skipped.
            if (!ModeEnabled.Value)
            {
                Logger.LogInfo("Accélération des intermanches désactivée par la configuration.");
                return;
            }

            // The flag is reset before patching so that only mismatches from this PatchAll call
            // count.
            patchValidationFailed = false;
            // The lookup runs before patching so the statics WaitAfterPlacement reads are ready
            // before any patched coroutine can run.
            InitializePlacementCompatibility();
            harmony = new Harmony(PluginGuid);
            try
            {
                harmony.PatchAll(typeof(FastIntermissionsPlugin).Assembly);
                // A transpiler that finds an unexpected number of waits does not throw by itself.
                // It only sets the flag, which is turned into an exception here so the shared
                // cleanup below runs.
                if (patchValidationFailed)
                    throw new InvalidOperationException("Une ou plusieurs séquences temporelles attendues n'ont pas été reconnues.");
            }
            catch (Exception exception)
            {
                // Removes every patch already applied, so a half-patched game never runs with only
                // some delays shortened.
                try { harmony.UnpatchSelf(); }
                catch (Exception cleanup) { Logger.LogError("Nettoyage des patchs incomplets impossible.\n" + cleanup); }
                harmony = null;
                Logger.LogError("Fast Intermissions désactivé : version du jeu incompatible ou patch incomplet.\n" + exception);
                return;
            }

            Logger.LogInfo("Fast Intermissions 0.1.2 chargé : classement x" + ScoreSpeed.Value.ToString("0.##") + ", intermanches x" + IntermissionSpeed.Value.ToString("0.##") + ", transitions x" + TransitionSpeed.Value.ToString("0.##") + ".");
        }

        /// <summary>
        /// Undoes the patches and clears every static, so a later Awake starts from a blank state.
        /// </summary>
        private void OnDestroy()
        {
            if (harmony != null)
            {
                harmony.UnpatchSelf();
            }
            harmony = null;
            Instance = null;
            secretPlacements = null;
            serverRevealPending = null;
            clientRevealPending = null;
            secretRuleEnabled = null;
            preserveNativePlacementDelay = false;
        }

        /// <summary>
        /// Called from IL injected into the score-board routine and from argument prefixes. If the
        /// config is not bound yet, the multiplier is 1 and the duration is returned unchanged.
        /// </summary>
        internal static float ScaleScoreDelay(float duration)
            => ScaleDuration(duration, NormalizeMultiplier(ScoreSpeed == null ? 1f : ScoreSpeed.Value, MaximumScoreSpeed));

        internal static float ScaleIntermissionDelay(float duration)
            => ScaleDuration(duration, NormalizeMultiplier(IntermissionSpeed == null ? 1f : IntermissionSpeed.Value, MaximumIntermissionSpeed));

        private static float ScaleTransitionDelay(float duration)
            => ScaleDuration(duration, NormalizeMultiplier(TransitionSpeed == null ? 1f : TransitionSpeed.Value, MaximumTransitionSpeed));

        /// <summary>
        /// Example with maximum 2: a value of 3 gives 2, 0.5 gives 1, and NaN gives 1.
        /// </summary>
        private static float NormalizeMultiplier(float value, float maximum)
            => float.IsNaN(value) || float.IsInfinity(value) ? 1f : Math.Max(1f, Math.Min(maximum, value));

        /// <summary>
        /// Divides by the multiplier but never returns more than the input and never less than 0.02
        /// s. Example: 3 s at x2 gives 1.5 s. 0.03 s at x2.5 gives 0.012, which is raised to 0.02.
        /// 0.01 s stays 0.01, because the Math.Min keeps the original.
        /// </summary>
        private static float ScaleDuration(float duration, float multiplier)
        {
            // Zero, negative and multiplier-1 durations pass through untouched.
            if (duration <= 0f || multiplier <= 1f)
            {
                return duration;
            }
            const float minimumDuration = 0.02f;
            return Math.Min(duration, Math.Max(minimumDuration, duration / multiplier));
        }

        private static void InitializePlacementCompatibility()
        {
            secretPlacements = null;
            serverRevealPending = null;
            clientRevealPending = null;
            secretRuleEnabled = null;
            preserveNativePlacementDelay = false;
            // Searches every loaded assembly for the plugin type by full name. If no assembly has
            // it, preserveNativePlacementDelay stays false and the post-placement wait is simply
            // scaled.
            var pluginType = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("LanleVo.SecretPlacements.SecretPlacementsPlugin", false)).FirstOrDefault(candidate => candidate != null);
            if (pluginType == null) return;
            // The flag is set pessimistically. It is cleared only when the instance, both reveal
            // flags and the rule property all resolve with bool types, so a failed or partial
            // match keeps the native delay.
            preserveNativePlacementDelay = true;
            try
            {
                secretPlacements = AccessTools.Field(pluginType, "Instance")?.GetValue(null) as MonoBehaviour;
                serverRevealPending = AccessTools.Field(pluginType, "_barrierActive");
                clientRevealPending = AccessTools.Field(pluginType, "_clientBarrierActive");
                secretRuleEnabled = AccessTools.Property(pluginType, "RuleEnabled");
                if (secretPlacements != null && serverRevealPending != null && clientRevealPending != null && secretRuleEnabled != null
                    && secretRuleEnabled.PropertyType == typeof(bool) && serverRevealPending.FieldType == typeof(bool) && clientRevealPending.FieldType == typeof(bool))
                {
                    preserveNativePlacementDelay = false;
                    Instance.Logger.LogInfo("Secret Placements : attente de la finalisation avant la phase suivante.");
                    return;
                }
            }
            catch (Exception exception) { Instance.Logger.LogWarning("Adaptation Secret Placements indisponible : " + exception.Message); }
            Instance.Logger.LogWarning("Secret Placements non reconnu : pause native après placement conservée, sans accélération.");
        }

        /// <summary>
        /// Replaces WaitForSeconds in the post-placement coroutine. Unity runs a yielded
        /// IEnumerator as a nested coroutine, so the caller resumes only after this iterator ends.
        /// It first waits the scaled time, or the native time when compatibility failed. Then it
        /// checks every frame and keeps waiting while the placement plugin is active, its rule is
        /// on, and either the server or the client reveal flag is still true.
        /// </summary>
        internal static System.Collections.IEnumerator WaitAfterPlacement(float duration)
        {
            yield return new WaitForSeconds(preserveNativePlacementDelay ? duration : ScaleIntermissionDelay(duration));
            while (!preserveNativePlacementDelay && secretPlacements != null && secretPlacements.isActiveAndEnabled && (bool)secretRuleEnabled.GetValue(secretPlacements, null)
                && ((bool)serverRevealPending.GetValue(secretPlacements) || (bool)clientRevealPending.GetValue(secretPlacements))) yield return null;
        }

        [HarmonyPatch]
        private static class ScoreBoardWaitsPatch
        {
            /// <summary>
            /// Targets the body of the score-board update coroutine. Its label durations and its
            /// waits are both scaled by the score multiplier.
            /// </summary>
            private static MethodBase TargetMethod() => FindStateMachineMoveNext(typeof(ScoreBoardMenu), "UpdateScoresRoutine");

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
                => ScaleScoreBoardRoutine(instructions);
        }

        [HarmonyPatch]
        private static class PlayerScoreAnimationPatch
        {
            private static MethodBase TargetMethod()
                => AccessTools.Method(typeof(PlayerScoreElement), "Animate");

            /// <summary>
            /// Replaces the seventh argument of Animate with its score-scaled value. Harmony passes
            /// changes made to __args on to the original call.
            /// </summary>
            private static void Prefix(object[] __args) => ScaleFloatArgument(__args, 6, ScaleScoreDelay);
        }

        [HarmonyPatch]
        private static class ScoreReorderAnimationPatch
        {
            private static MethodBase TargetMethod()
                => AccessTools.Method(typeof(FloatingLayout), "Reorder");

            /// <summary>
            /// Scales the second argument of FloatingLayout.Reorder with the score multiplier.
            /// </summary>
            private static void Prefix(object[] __args) => ScaleFloatArgument(__args, 1, ScaleScoreDelay);
        }

        [HarmonyPatch]
        private static class PreScoreBoardPausePatch
        {
            private static MethodBase TargetMethod()
                => FindStateMachineMoveNext(typeof(GameManager), "WaitAndGoToScoreBoard");

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
                => ScaleWaits(instructions, IntermissionDelayScaler, "Pause avant le classement", 1);
        }

        [HarmonyPatch]
        private static class PostPlacementPausePatch
        {
            private static MethodBase TargetMethod()
                => FindStateMachineMoveNext(typeof(GameManager), "WaitAndGoToResetPlayers");

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Unlike ScaleWaits, this rewrites the newobj in place into a call to
                // WaitAfterPlacement, which takes the same float from the stack. The instruction's
                // labels and blocks therefore stay where they were.
                var list = instructions.ToList();
                int count = 0;
                foreach (var instruction in list)
                {
                    if (!Calls(instruction, WaitForSecondsConstructor)) continue;
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = PlacementWaitFactory;
                    count++;
                }
                LogPatchResult("Attente après le placement des objets", count, 1);
                return list;
            }
        }

        [HarmonyPatch]
        private static class PostSelectionPausePatch
        {
            private static MethodBase TargetMethod()
                => FindStateMachineMoveNext(typeof(GameManager), "WaitAndGoToPlacingObstacles");

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
                => ScaleWaits(instructions, IntermissionDelayScaler, "Pause après le choix des objets", 1);
        }

        [HarmonyPatch]
        private static class RoundIntroPausePatch
        {
            private static MethodBase TargetMethod()
                => FindStateMachineMoveNext(typeof(GameManager), "StartRoundCoroutine");

            /// <summary>
            /// Four waits are expected in the round-start coroutine. Each is wrapped with the
            /// intermission scaler.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
                => ScaleWaits(instructions, IntermissionDelayScaler, "Pauses d'introduction de la manche", 4);
        }

        [HarmonyPatch]
        private static class FullScreenTransitionPatch
        {
            private static MethodBase TargetMethod()
                => AccessTools.Method(typeof(InGameMenu), "StartTransition");

            private static void Prefix(object[] __args)
            {
                // The fourth, fifth and sixth arguments of StartTransition are scaled with the
                // transition multiplier. Any that are not floats are skipped.
                ScaleFloatArgument(__args, 3, ScaleTransitionDelay);
                ScaleFloatArgument(__args, 4, ScaleTransitionDelay);
                ScaleFloatArgument(__args, 5, ScaleTransitionDelay);
            }
        }

        [HarmonyPatch]
        private static class FinalPlatformAnimationPatch
        {
            private static MethodBase TargetMethod()
                => FindStateMachineMoveNext(typeof(EndGamePlatform), "AnimateEndRoutine");

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
                => ScaleWaits(instructions, IntermissionDelayScaler, "Animation du podium final", 2);
        }

        [HarmonyPatch]
        private static class FinalResultsDurationPatch
        {
            private static MethodBase TargetMethod()
                => AccessTools.Method(typeof(InGameMenu), "ShowEndGame");

            private static void Prefix(object[] __args)
            {
                // Only shortens the screen: the first argument becomes the smaller of the native
                // duration and the configured maximum. Example: native 30 with a setting of 12
                // gives 12, while a native 8 stays 8.
                if (__args == null || __args.Length == 0 || !(__args[0] is float duration) || FinalResultsDuration == null) return;
                __args[0] = Math.Min(duration, FinalResultsDuration.Value);
            }
        }

        [HarmonyPatch(typeof(ScoreBoardMenu), "Show")]
        private static class PrepareScorePresentationPatch
        {
            /// <summary>
            /// Sets each score indicator's position ease to damping 1 and initialization factor 0
            /// before the board appears.
            /// </summary>
            private static void Prefix(ScoreBoardMenu __instance)
            {
                foreach (var indicator in __instance.playersScoreIndicators)
                {
                    if (indicator == null || indicator.positionEase == null)
                        continue;
                    indicator.positionEase.damping = 1f;
                    indicator.positionEase.initializationFactor = 0f;
                }
                // A board with four or fewer elements gets the compact layout: it is added if
                // missing, enabled and bound. On larger boards an existing layout is only
                // disabled, so it comes back on the next small board.
                bool compactClassification = __instance.playersScoreElements.Length <= 4;
                foreach (var element in __instance.playersScoreElements)
                {
                    if (element == null || element.labelsHolder == null)
                        continue;
                    var layout = element.labelsHolder.GetComponent<FastNativeScoreLayout>();
                    if (compactClassification && layout == null) layout = element.labelsHolder.gameObject.AddComponent<FastNativeScoreLayout>();
                    if (layout == null)
                        continue;
                    layout.enabled = compactClassification;
                    if (compactClassification) layout.Bind(element);
                }
            }
        }

        [HarmonyPatch(typeof(PlayerScoreElement), "Reset")]
        private static class NativeScoreSequencePatch
        {
            private static void Postfix(PlayerScoreElement __instance, PlayerScore playerScore)
            {
                // The layout component's enabled state, set in Show, decides whether the label
                // patches below act on this element.
                var layout = __instance.labelsHolder.GetComponent<FastNativeScoreLayout>();
                var gameManager = GameManager.instance;
                if (layout == null || !layout.enabled || gameManager == null || gameManager.networkVariables == null) return;
                // Copies the indicator's current score text onto the element's own label.
                if (__instance.playerScoreIndicator != null) __instance.scoreLabel.text = __instance.playerScoreIndicator.scoreLabel.text;
                // Counts the score chunks of the current round that will be shown, meaning display
                // not disabled or display forced. More than six marks a long sequence. Example:
                // seven visible chunks means longSequence is true.
                layout.longSequence = playerScore.GetChunks(gameManager.networkVariables.roundIndex.Value)
                    .Count(chunk => chunk.scoreDisplay != ScoreDisplay.DISABLED || chunk.scoreForceDisplay) > 6;
            }
        }

        [HarmonyPatch(typeof(FloatingTextLabel), "Init")]
        private static class NativeScoreLabelPatch
        {
            private static void Prefix(Transform parent, ref float duration)
            {
                var layout = parent == null ? null : parent.GetComponent<FastNativeScoreLayout>();
                // For a long sequence, each label's duration is replaced with 1.8 s scaled by the
                // score multiplier, which is 0.9 s at x2, whatever duration the caller passed.
                if (layout != null && layout.enabled && layout.longSequence) duration = ScaleScoreDelay(1.8f);
            }

            private static void Postfix(FloatingTextLabel __instance, Transform parent)
            {
                var layout = parent == null ? null : parent.GetComponent<FastNativeScoreLayout>();
                if (layout == null || !layout.enabled) return;
                // Attaches one FastNativeScoreLabel per label container and reuses it if one is
                // already there. It then rebinds it and refreshes the parent layout so the new
                // label is placed.
                var label = __instance.mainContainer.GetComponent<FastNativeScoreLabel>();
                if (label == null) label = __instance.mainContainer.gameObject.AddComponent<FastNativeScoreLabel>();
                label.Bind(__instance);
                layout.Refresh();
            }
        }

        [HarmonyPatch(typeof(FloatingTextLabelGenerator), "CleanUp")]
        private static class RestoreNativeLabelPatch
        {
            private static void Prefix(FloatingTextLabel floatingTextLabel)
            {
                // Lets the label component undo its changes before the generator cleans the label
                // up.
                if (floatingTextLabel != null) floatingTextLabel.mainContainer.GetComponent<FastNativeScoreLabel>()?.Restore();
            }
        }

        private static MethodBase FindStateMachineMoveNext(Type parent, string routineName)
        {
            if (parent is null)
            {
                return null;
            }
            // Coroutine bodies live in the MoveNext method of a nested iterator type whose name
            // contains the routine name in angle brackets. A missing type yields null.
            Type stateMachine = parent.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(type => type.Name.Contains("<" + routineName + ">"));
            return stateMachine is null ? null : AccessTools.Method(stateMachine, "MoveNext");
        }

        private static bool Calls(CodeInstruction instruction, MethodBase method)
        {
            // Matches by operand equality, so it works both for method calls and for the
            // WaitForSeconds constructor used by newobj.
            return method is not null && instruction is not null && Equals(instruction.operand, method);
        }

        private static IEnumerable<CodeInstruction> ScaleWaits(IEnumerable<CodeInstruction> instructions, MethodInfo scaler, string patchName, int expectedWaits)
        {
            var list = instructions.ToList();
            int count = 0;
            // Inserts a scaler call just before each newobj WaitForSeconds(float). The scaler
            // takes the float already on the stack and leaves the scaled value for the
            // constructor.
            for (int index = 0; index < list.Count; index++)
            {
                if (!Calls(list[index], WaitForSecondsConstructor))
                {
                    continue;
                }
                var call = new CodeInstruction(OpCodes.Call, scaler);
                // Branch labels and exception blocks move to the inserted call, so any jump that
                // targeted the constructor now runs the scaler first.
                call.labels.AddRange(list[index].labels);
                list[index].labels.Clear();
                call.blocks.AddRange(list[index].blocks);
                list[index].blocks.Clear();
                list.Insert(index, call);
                count++;
                // Skips past the original newobj, which has just moved one slot later, so it is
                // not matched a second time.
                index++;
            }
            LogPatchResult(patchName, count, expectedWaits);
            return list;
        }

        private static IEnumerable<CodeInstruction> ScaleScoreBoardRoutine(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var generate = AccessTools.Method(typeof(FloatingTextLabelGenerator), "Generate");
            var labelDurationIndices = new List<int>();
            for (int index = 0; index < list.Count; index++)
            {
                if (!Calls(list[index], generate)) continue;
                // For each Generate call, the routine looks back at most 16 instructions for float
                // constants 0.3 or 3, which are taken as that label's durations.
                int start = Math.Max(0, index - 16);
                for (int previous = start; previous < index; previous++)
                {
                    if (list[previous].opcode != OpCodes.Ldc_R4 || !(list[previous].operand is float value) || (Math.Abs(value - 0.3f) > 0.0001f && Math.Abs(value - 3f) > 0.0001f)) continue;
                    labelDurationIndices.Add(previous);
                }
            }
            // Indices are de-duplicated because the look-back windows of nearby Generate calls can
            // overlap. Insertions go from the highest index down so earlier indices stay valid.
            // Each constant is followed by a call to ScaleScoreDelay. Example: 3 at x2 becomes
            // 1.5.
            foreach (int index in labelDurationIndices.Distinct().OrderByDescending(value => value))
                list.Insert(index + 1, new CodeInstruction(OpCodes.Call, ScoreDelayScaler));
            LogPatchResult("Durées des libellés de points", labelDurationIndices.Distinct().Count(), 4);
            // Four label constants and thirteen waits are expected, and each count is validated on
            // its own.
            return ScaleWaits(list, ScoreDelayScaler, "Pauses du décompte des points", 13);
        }

        private static void ScaleFloatArgument(object[] arguments, int index, Func<float, float> scaler)
        {
            // Does nothing for a null array, an index outside the array, or a value that is not a
            // boxed float.
            if (arguments is null || index < 0 || index >= arguments.Length || !(arguments[index] is float value))
            {
                return;
            }
            arguments[index] = scaler(value);
        }

        private static void LogPatchResult(string patchName, int replacements, int expected)
        {
            string result = patchName + " : " + replacements + " temporisation(s) trouvée(s), " + expected + " attendue(s).";
            // A mismatch is logged as an error and raises patchValidationFailed, which makes Awake
            // remove all patches.
            if (replacements == expected)
            {
                Instance.Logger.LogInfo(result);
                return;
            }
            patchValidationFailed = true;
            Instance.Logger.LogError(result);
        }
    }
}
