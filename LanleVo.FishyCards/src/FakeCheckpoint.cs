using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using CameraUtils;
using Game;
using Game.Levels;
using Obstacles;
using Player;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.FishyCards
{
    // ---------- Fakes have no checkpoint ----------
    // A fake checkpoint looks like a real one, but driving through it sends the
    // car back to spawn, and it never counts toward finishing.

    // PassedAllCheckPoints only looks at the level's real checkpoints. Each fake
    // gets an extra slot in passedCheckPoints, added after ClearCheckpoints, in
    // the order of the fakes' network ids; FakeCheckpointMark fills its slot
    // when the owner drives through it.
    internal static class FakeCheckpointCounter
    {
        /// <summary>
        /// Zero when no level or level definition is loaded, so fake slots then start at index 0.
        /// </summary>
        private static int RealCount => LevelManager.instance != null && LevelManager.instance.levelDefinition != null
            ? LevelManager.instance.levelDefinition.checkpoints.Count : 0;

        // Every client builds the same order from the network ids.
        private static List<FakeCheckpointMark> Ordered() => FakeCheckpointMark.All
            .Where(m => m != null && m.Obstacle != null && m.Obstacle.NetworkObject != null)
            .OrderBy(m => m.Obstacle.NetworkObjectId).ToList();

        /// <summary>
        /// Runs after ClearCheckpoints, so the list already holds one zero per real checkpoint and
        /// the fakes' slots follow them. Only the owner's copy is extended.
        /// </summary>
        internal static void AddSlots(PlayerData player)
        {
            if (player == null || !player.IsOwner || player.passedCheckPoints == null) return;
            int count = Ordered().Count;
            // One zeroed slot per fake. With 5 real checkpoints and 2 fakes the list becomes 7
            // long, and the fakes use indices 5 and 6.
            for (int i = 0; i < count; i++) player.passedCheckPoints.Add(0ul);
        }

        internal static void MarkPassed(FakeCheckpointMark mark, PlayerData player)
        {
            if (player == null || !player.IsOwner || player.passedCheckPoints == null) return;
            // IndexOf gives -1 for a mark missing from the ordered list, so the slot drops below
            // RealCount and is rejected on the next line.
            int slot = RealCount + Ordered().IndexOf(mark);
            // This also skips fakes spawned after the slots were added, because their slot would
            // be past the end of the list.
            if (slot < RealCount || slot >= player.passedCheckPoints.Count) return;
            // The value is a timestamp, never 0: 0 means "not passed".
            player.passedCheckPoints[slot] = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        // Only the level's own checkpoints count toward finishing.
        internal static bool PassedRealOnes(PlayerData player, out bool result)
        {
            // The game's own result is used whenever this method returns false, so this value only
            // counts when it returns true.
            result = true;
            var passed = player.passedCheckPoints;
            int real = RealCount;
            // A list no longer than the real count has no fake slots yet. Returning false lets the
            // game's own check run unchanged.
            if (passed == null || passed.Count <= real) return false;   // not synced yet: the game's answer
            for (int i = 0; i < real; i++)
                if (passed[i] == 0) result = false;
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.ClearCheckpoints))]
    internal static class FakeCheckpointSlotsPatch
    {
        /// <summary>
        /// Postfix, so the game has already rebuilt the list before the fake slots are appended.
        /// </summary>
        static void Postfix(PlayerData __instance) { FakeCheckpointCounter.AddSlots(__instance); }
    }

    [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.PassedAllCheckPoints))]
    internal static class FakeCheckpointFinishPatch
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original method. It is skipped exactly
        /// when PassedRealOnes produced an answer.
        /// </summary>
        static bool Prefix(PlayerData __instance, ref bool __result)
            => !FakeCheckpointCounter.PassedRealOnes(__instance, out __result);
    }

    // ---------- It registers no checkpoint ----------
    // A fake checkpoint never registers itself with the level.
    [HarmonyPatch(typeof(ObstacleCheckpoint), "RegisterCheckpointDelayed")]
    internal static class SkipCheckpointRegisterPatch
    {
        /// <summary>
        /// The original method is a coroutine. Handing back an empty enumerator makes whoever
        /// starts it finish at once and register nothing.
        /// </summary>
        static bool Prefix(ObstacleCheckpoint __instance, ref IEnumerator __result)
        {
            // Real checkpoints have no FakeCheckpointMark and run the original.
            if (__instance.GetComponent<FakeCheckpointMark>() == null) return true;
            __result = Nothing();
            FishyCardsPlugin.Log.LogInfo("Fake Checkpoint placed: not registered as a checkpoint.");
            return false;
        }

        private static IEnumerator Nothing() { yield break; }
    }

    // The trap IS the checkpoint, so its own trigger is claimed before the game's
    // OnTriggerEnter handles it as a real checkpoint.
    [HarmonyPatch(typeof(CheckPoint), "OnTriggerEnter")]
    internal static class TrapTriggerPatch
    {
        static bool Prefix(CheckPoint __instance, Collider other)
        {
            // Searches the parent chain because the trigger sits on a child gate below the
            // obstacle that carries the mark.
            var mark = __instance.GetComponentInParent<FakeCheckpointMark>();
            if (mark == null) return true;
            mark.OnDriveThrough(__instance, other);
            // Skipping the original keeps the level from treating this gate as a real checkpoint.
            return false;
        }
    }

    internal sealed class FakeCheckpointMark : MonoBehaviour
    {
        internal static readonly List<FakeCheckpointMark> All = new List<FakeCheckpointMark>();
        internal Obstacle Obstacle { get; private set; }

        /// <summary>
        /// Cached once. Every later check tests it for null because the component may be missing.
        /// </summary>
        private void Awake() { Obstacle = GetComponent<Obstacle>(); }
        /// <summary>
        /// The list holds only enabled marks, so a disabled fake drops out of the slot order.
        /// </summary>
        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        internal void OnDriveThrough(CheckPoint gate, Collider other)
        {
            // Only a placed trap reacts. Before that, a car touching it does nothing.
            if (Obstacle == null || Obstacle.state != Obstacle.ObstacleState.Interacted) return;
            var gm = GameManager.instance;
            if (gm == null || gm.networkVariables == null || gm.networkVariables.state.Value != GameManager.GameState.Race) return;

            var net = other.GetComponentInParent<PlayerNetworking>();
            var player = net != null ? net.playerInfos : null;
            // Only the owning client acts, so each car is handled once. A gate already passed does
            // nothing, which stops one pass from sending the car back again and again.
            if (net == null || !net.IsOwner || player == null || gate.HasPassedCheckPoint(player)) return;

            // Counted as passed, then the car goes back to the start.
            gate.Pass(player);
            // Fills this fake's own slot. PassedRealOnes never reads that slot, so it never helps
            // a racer finish.
            FakeCheckpointCounter.MarkPassed(this, player);
            if (player.controller != null && player.controller.effects != null) player.controller.effects.PassCheckPoint();
            // The reset comes last, after the pass and its effect have been recorded.
            gm.PlacePlayerAtSpawn(player, regulate: false);
            FishyCardsPlugin.Log.LogInfo($"Fake Checkpoint: {player.DisplayNameRaw} sent back to spawn.");
        }

        /// <summary>
        /// Handles a fake that arrives already placed: its gate may already be registered, and that
        /// registration is undone here.
        /// </summary>
        internal static void Unregister(Obstacle obstacle)
        {
            if (!(obstacle is ObstacleCheckpoint cp) || cp.checkPoint == null) return;
            var ld = LevelManager.instance != null ? LevelManager.instance.levelDefinition : null;
            // Only a gate the level actually holds is unregistered, so a repeat call does nothing.
            if (ld == null || !ld.checkpoints.Contains(cp.checkPoint)) return;
            ld.UnRegisterCheckPoint(cp.checkPoint);
            FishyCardsPlugin.Log.LogInfo("Fake Checkpoint spawned already placed: removed from the level's checkpoints.");
        }

        // Resets the gate of every fake checkpoint.
        internal static void ResetAll()
        {
            // All is iterated directly, so Reset must not enable or disable marks while this loop
            // runs.
            foreach (var m in All)
            {
                var cp = m != null ? m.Obstacle as ObstacleCheckpoint : null;
                var gate = cp != null ? cp.checkPoint : null;
                if (gate != null) gate.Reset();
            }
        }
    }

    // Whenever the level resets its checkpoints, the fakes' gates are reset too.
    [HarmonyPatch(typeof(LevelDefinition), "ResetCheckPoints")]
    internal static class ResetFakesPatch
    {
        /// <summary>
        /// Postfix, so the fakes' gates reset after the level's own real checkpoints.
        /// </summary>
        static void Postfix() { FakeCheckpointMark.ResetAll(); }
    }

    // Warns the local player about their own fake checkpoint.
    internal sealed class FakeCheckpointHud : MonoBehaviour
    {
        /// <summary>
        /// Any other state clears this flag in Update, so a pick never carries into a later round.
        /// </summary>
        internal static bool LocalPicked;   // cleared outside selection and pre-countdown

        // A banner across the top of the screen, and tags above the player's own fakes.
        private bool _showBanner;
        private bool _showTags;
        private GUIStyle _title, _text, _tag;
        private void Update()
        {
            var gm = GameManager.instance;
            var state = gm != null && gm.networkVariables != null ? gm.networkVariables.state.Value : GameManager.GameState.None;
            // Leaving the card phases forgets the pick.
            if (state != GameManager.GameState.Selection && state != GameManager.GameState.PreCountdown) LocalPicked = false;
            // Real checkpoints must never read "fake": tags only for the player's own fakes.
            _showTags = state == GameManager.GameState.PreCountdown && OwnsAFake();
            // During selection only the pick shows the banner. In pre-countdown, holding a fake
            // obstacle also shows it.
            _showBanner = (state == GameManager.GameState.Selection && LocalPicked)
                       || (state == GameManager.GameState.PreCountdown && (LocalPicked || HoldsAFake()));
        }
        private static bool HoldsAFake()
        {
            if (GameManager.Players == null) return false;
            foreach (var p in GameManager.Players)
                if (p != null && p.IsOwner && p.currentObstacle != null && p.currentObstacle.GetComponent<FakeCheckpointMark>() != null)
                    return true;
            return false;
        }

        // Only on YOUR OWN fake: another player's trap reads the same way as a
        // real checkpoint.
        private static bool OwnsAFake()
        {
            foreach (var m in FakeCheckpointMark.All)
                if (m != null && m.Obstacle != null && m.Obstacle.IsOwner) return true;
            return false;
        }
        private void OnGUI()
        {
            if (!_showBanner && !_showTags) return;
            EnsureStyles();
            if (_showBanner)
            {
                // Kept at least 20 px from each screen edge. On a 1920 px screen the banner is 900
                // px wide and starts at x = 510.
                float w = Mathf.Min(900f, Screen.width - 40f);
                var box = new Rect((Screen.width - w) / 2f, Screen.height * 0.06f, w, 110f);
                GUI.backgroundColor = Color.black;                              // GUI.Box HAS a background
                // Drawing the box twice makes its translucent background darker.
                GUI.Box(box, ""); GUI.Box(box, "");                             // filled, drawn twice
                GUI.backgroundColor = Color.white;
                Shadowed(new Rect(box.x, box.y + 8f, box.width, 54f), Loc.BannerTitle, _title);
                Shadowed(new Rect(box.x + 10f, box.y + 60f, box.width - 20f, 44f), Loc.BannerText, _text);
            }
            if (_showTags)
            {
                foreach (var mark in FakeCheckpointMark.All)
                {
                    if (mark == null || mark.Obstacle == null || !mark.Obstacle.IsOwner) continue;
                    var cam = CameraFor(mark.Obstacle.playerInfos);
                    if (cam == null) continue;                                  // never fall back to world coords as pixels
                    Vector3 sp = cam.WorldToScreenPoint(mark.transform.position + Vector3.up * 5f);
                    // A point at or behind the camera has z <= 0 and would project mirrored, so it
                    // gets no tag.
                    if (sp.z <= 0f) continue;
                    // GUI y grows downward and screen y grows upward, so y is flipped. The 240×50
                    // label is centred on the point.
                    Shadowed(new Rect(sp.x - 120f, Screen.height - sp.y - 25f, 240f, 50f), Loc.Tag, _tag);
                }
            }
        }
        private static Camera CameraFor(PlayerData player)
        {
            Camera cam = null;
            // The text must follow the same camera the world does or it floats elsewhere on screen.
            if (player != null) cam = CameraManager.GetCamerasFromIndex(player.LocalIndex).Item1;
            return cam != null ? cam : Camera.main;
        }
        private static void Shadowed(Rect r, string text, GUIStyle style)                        // readable over any sky
        {
            // The shared style is tinted for the shadow and then restored, so the later label
            // keeps its own colour.
            var color = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, style);
            style.normal.textColor = color;
            GUI.Label(r, text, style);
        }
        private void EnsureStyles()
        {
            // Styles are built once, on the first OnGUI call, because GUIStyle needs the GUI to be
            // running.
            if (_title != null) return;
            _title = Style(44, new Color(1f, 0.25f, 0.2f));
            _text = Style(20, Color.white);
            _text.fontStyle = FontStyle.Normal;                                         // long: not bold
            _text.wordWrap = true;
            _tag = Style(36, new Color(1f, 0.25f, 0.2f));
        }
        private static GUIStyle Style(int size, Color color)
            => new GUIStyle { fontSize = size, fontStyle = FontStyle.Bold,
                              alignment = TextAnchor.MiddleCenter, normal = { textColor = color } };
    }
}
