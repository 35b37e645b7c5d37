using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Game;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Obstacle = Obstacles.Obstacle;
using ObstacleManager = Obstacles.ObstacleManager;

namespace LanleVo.FishyCards
{
    /// <summary>
    /// Coconut is a card the player gains in the middle of a race.
    ///
    /// Throwing is aimed: the toss finds the nearest player in front of the thrower (range and angle both)
    /// and goes for them. A coconut with nobody to aim at goes straight on.
    ///
    /// The hit is decided where the ball is flying (CoconutProjectile), and the pop is told to everyone from
    /// there.
    /// </summary>
    internal static class Coconut
    {
        // The throw is an action of its own in the player's input map, with a fixed id.
        internal static readonly Guid ActionId = new Guid("5d3c9e71-0b4a-4f62-9e18-7a2c4b6d8e01");
        internal const string ActionName = "ThrowCoconut";
        internal const string DefaultKey = "<Keyboard>/q";
        internal const string DefaultPad = "<Gamepad>/dpad/up";

        private const string ThrowMessage = "lanlevo.coconut.throw";
        private const string LaunchMessage = "lanlevo.coconut.launch";
        private const string HitMessage = "lanlevo.coconut.hit";
        private const string PopMessage = "lanlevo.coconut.pop";

        private static int _nextId = 1;
        private static CustomMessagingManager _registered;

        // How many coconuts each player is holding this race. Cleared every race.
        internal static readonly Dictionary<int, int> Held = new Dictionary<int, int>();
        internal static readonly Dictionary<int, CoconutProjectile> Flying = new Dictionary<int, CoconutProjectile>();
        private static readonly Dictionary<int, Obstacle> Credit = new Dictionary<int, Obstacle>();

        // Every coconut this game has handed out and that has not gone, so it stays on the board (CoconutKeepPatch)
        // until NewRound deletes it.
        internal static readonly HashSet<Obstacle> Kept = new HashSet<Obstacle>();

        // Players whose throw has been sent and not yet heard back.
        private static readonly HashSet<int> Requested = new HashSet<int>();

        // Set while last round's coconuts are being deleted.
        internal static bool Releasing;

        internal static void Grant(Player.PlayerData owner, Obstacle card)
        {
            if (owner == null) return;
            int thrower = owner.playerIndex.Value;
            // A missing entry counts as zero, so a second grant in the same race makes 2.
            Held[thrower] = (Held.TryGetValue(thrower, out int n) ? n : 0) + 1;
            // Only the latest card per thrower is kept as credit; earlier ones stay in Kept so
            // they are still deleted.
            if (card != null) { Credit[thrower] = card; Kept.Add(card); }
            FishyCardsPlugin.Log.LogInfo(owner.DisplayNameRaw + " holds a coconut for this race.");
        }

        internal static Obstacle CreditOf(int thrower)
        {
            // A destroyed Unity object compares equal to null, so a deleted card gives null rather
            // than a dead reference.
            return Credit.TryGetValue(thrower, out Obstacle c) && c != null ? c : null;
        }

        /// <summary>
        /// A new round: the server deletes every coconut handed out so far, and everyone forgets them.
        /// </summary>
        internal static void NewRound()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm != null && nm.IsServer)
            {
                Releasing = true;
                // Releasing is dropped in finally, so a delete that throws never leaves it set.
                try { foreach (Obstacle o in Kept) if (o != null) ObstacleManager.Delete(o); }
                finally { Releasing = false; }
            }
            // Every peer forgets the coconuts, but only the server deletes them.
            Kept.Clear();
            Credit.Clear();
        }

        /// <summary>
        /// Hides a coconut: its renderers, colliders and lights are turned off.
        /// </summary>
        internal static void Hide(Obstacle o)
        {
            foreach (Renderer r in o.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Collider c in o.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (Light l in o.GetComponentsInChildren<Light>(true)) l.enabled = false;
        }

        internal static string LocalKey()
        {
            if (GameManager.Players != null)
            {
                foreach (Player.PlayerData p in GameManager.Players)
                    if (p && p.IsOwner) return KeyOf(p);
            }
            // With no local player, the text after the last '/' of DefaultKey is upper-cased:
            // "<Keyboard>/q" gives "Q".
            return DefaultKey.Substring(DefaultKey.LastIndexOf('/') + 1).ToUpperInvariant();
        }

        // ---------------------------------------------------------------------
        // Holding
        // ---------------------------------------------------------------------

        internal static int HeldBy(Player.PlayerData p) => p && Held.TryGetValue(p.playerIndex.Value, out int n) ? n : 0;

        /// <summary>The race is over, or the game went back to the menu: nobody holds one and nothing is in the air.</summary>
        internal static void EndOfRace()
        {
            Held.Clear();
            Requested.Clear();
            // Projectiles that Unity has already destroyed fail the check and are skipped.
            foreach (CoconutProjectile p in Flying.Values) if (p) UnityEngine.Object.Destroy(p.gameObject);
            Flying.Clear();
        }

        internal static void EnsureAction(InputActionAsset asset)
        {
            InputActionMap map = asset != null ? asset.FindActionMap("Player", false) : null;
            // With no Player map, or the action already present, there is nothing to add, so
            // repeated calls do nothing.
            if (map == null || map.FindAction(ActionName, false) != null) return;

            // Actions cannot be added while a map is enabled, so the enabled maps are disabled around it.
            List<InputActionMap> running = new List<InputActionMap>();
            // The enabled maps are collected first, so exactly those maps are enabled again in
            // finally.
            foreach (InputActionMap m in asset.actionMaps) if (m.enabled) running.Add(m);
            foreach (InputActionMap m in running) m.Disable();
            try
            {
                InputAction a = map.AddAction(ActionName, InputActionType.Button);
                // A fixed id, so a saved rebinding finds the action again.
                Traverse.Create(a).Field("m_Id").SetValue(ActionId.ToString());
                a.AddBinding(DefaultKey).WithGroup("Keyboard&Mouse");
                a.AddBinding(DefaultPad).WithGroup("Gamepad");
            }
            finally { foreach (InputActionMap m in running) m.Enable(); }
        }

        internal static InputAction ActionOf(Player.PlayerData p)
        {
            InputActionAsset asset = p != null && p.inputs != null ? p.inputs.actions : null;
            if (asset == null) return null;
            // The action is added the first time a player's asset is asked for it.
            if (asset.FindAction(ActionName, false) == null) EnsureAction(asset);
            return asset.FindAction(ActionName, false);
        }

        // What the drawn keys show, read from the player's own asset and their own device.
        internal static string KeyOf(Player.PlayerData p)
        {
            InputAction action = ActionOf(p);
            if (action == null) return DefaultKey.Substring(DefaultKey.LastIndexOf('/') + 1).ToUpperInvariant();
            // Any failure reading the binding falls back to the default key's name.
            try
            {
                string group = p.device is Gamepad ? "Gamepad" : "Keyboard&Mouse";
                // The binding for the player's device group comes first; an empty result falls
                // back to every binding.
                string s = action.GetBindingDisplayString(InputBinding.MaskByGroup(group));
                if (string.IsNullOrEmpty(s)) s = action.GetBindingDisplayString();
                return s;
            }
            catch { return DefaultKey.Substring(DefaultKey.LastIndexOf('/') + 1).ToUpperInvariant(); }
        }

        // ---------------------------------------------------------------------
        // Throwing
        // ---------------------------------------------------------------------

        internal static void Tick()
        {
            // This is checked every frame because the messaging manager is replaced when a session
            // starts or ends.
            Register();
            GameManager g = GameManager.instance;
            if (!g || g.networkVariables == null || GameManager.Players == null) return;
            if (g.networkVariables.state.Value != GameManager.GameState.IN_GAME) return;

            foreach (Player.PlayerData p in GameManager.Players)
            {
                // Only locally owned players who hold a coconut and have no throw waiting on the
                // server are read.
                if (p == null || !p.IsOwner || HeldBy(p) <= 0 || Requested.Contains(p.playerIndex.Value)) continue;
                if (p.isDead.Value || p.finishedRace.Value || p.controller == null) continue;
                InputAction a = ActionOf(p);
                if (a != null && a.WasPressedThisFrame()) Throw(p);
            }
        }

        /// <summary>
        /// The nearest player in front of the thrower - within range and within a cone of their heading -
        /// or null when there is nobody there.
        /// </summary>
        internal static Player.PlayerData PickTarget(Player.PlayerData thrower, Vector3 from, Vector3 forward)
        {
            Player.PlayerData best = null;
            // This starts at the range limit, so only players closer than 250 count. Each accepted
            // player shrinks it, so the loop ends on the nearest.
            float bestDistance = 250f;
            foreach (Player.PlayerData p in GameManager.Players)
            {
                if (p == null || p == thrower || p.controller == null || p.isDead.Value || p.finishedRace.Value) continue;
                Vector3 to = p.controller.sphereRigidbody.position - from;
                // A 75 degree half-angle makes a 150 degree cone around forward.
                if (to.magnitude >= bestDistance || Vector3.Angle(forward, to) > 75f) continue;
                best = p; bestDistance = to.magnitude;
            }
            return best;
        }

        /// <summary>
        /// Throws at the nearest racer in the direction the thrower is facing, from a little ahead of the car.
        /// </summary>
        internal static void Throw(Player.PlayerData p)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return;

            Transform heading = p.controller.car != null ? p.controller.car : p.controller.transform;
            Vector3 forward = Vector3.ProjectOnPlane(heading.forward, Vector3.up);
            // A heading pointing nearly straight up or down has a flat part no longer than 0.1, so
            // the ball's direction of travel is used instead.
            if (forward.sqrMagnitude <= 0.01f)
            {
                forward = p.controller.sphereRigidbody.velocity.normalized;
            }
            else forward = heading.forward;
            // The throw starts 3.5 units ahead along forward and 0.6 up from the car's sphere.
            Vector3 origin = p.controller.sphereRigidbody.position + forward * 3.5f + Vector3.up * 0.6f;

            Player.PlayerData target = PickTarget(p, origin, forward);
            // Never slower than this, nor than the thrower's own speed plus a little.
            const float minSpeed = 44f;
            // Example: at 50 units/s the coconut flies at 56; at 20 it flies at the 44 minimum.
            float speed = Mathf.Max(minSpeed, p.controller.sphereRigidbody.velocity.magnitude + 6f);
            // Set before sending, so Tick ignores further presses until OnLaunch clears it. On a
            // host, ServerThrow runs inside this call and can clear it at once.
            Requested.Add(p.playerIndex.Value);

            Launch request = new Launch
            {
                Thrower = p.playerIndex.Value,
                Target = target != null ? target.playerIndex.Value : -1,
                Origin = origin, Direction = forward.normalized, Speed = speed
            };
            if (nm.IsServer) ServerThrow(request);
            else Send(nm, ThrowMessage, NetworkManager.ServerClientId, request.Write);
        }

        private static void Register()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // With no session the manager is forgotten, so the handlers are registered again on
            // the next one.
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) { _registered = null; return; }
            if (nm.CustomMessagingManager == _registered) return;
            _registered = nm.CustomMessagingManager;
            // A client throws only its own players' coconuts, and a launch comes only from the server.
            _registered.RegisterNamedMessageHandler(ThrowMessage, (s, r) => { Launch l = Launch.Read(r); if (GameManager.Players.Any(p => p && p.playerIndex.Value == l.Thrower && p.OwnerClientId == s)) ServerThrow(l); });
            // Clients run OnLaunch only for launches sent by the server.
            _registered.RegisterNamedMessageHandler(LaunchMessage, (s, r) => { if (s == NetworkManager.ServerClientId) OnLaunch(Launch.Read(r)); });
            _registered.RegisterNamedMessageHandler(HitMessage, (s, r) => ServerHit(Hit.Read(r)));
            _registered.RegisterNamedMessageHandler(PopMessage, (s, r) => OnPop(Hit.Read(r)));
        }

        private static void ServerThrow(Launch request)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            if (!Held.TryGetValue(request.Thrower, out int n) || n <= 0) return; // no such coconut (or a replay)

            // Ids come only from the server's counter, starting at 1, so every peer keys Flying by
            // the same number.
            request.Id = _nextId++;
            // Clients are told first; ToEveryone skips the server, which runs OnLaunch itself on
            // the next line.
            ToEveryone(nm, LaunchMessage, request.Write);
            OnLaunch(request);
        }

        private static void OnLaunch(Launch l)
        {
            // The hand is one coconut lighter, and the throw is no longer waiting to be heard.
            if (Held.TryGetValue(l.Thrower, out int n)) Held[l.Thrower] = Mathf.Max(0, n - 1);
            Requested.Remove(l.Thrower);

            // Only one projectile is ever spawned per id.
            if (Flying.ContainsKey(l.Id)) return;
            Flying[l.Id] = CoconutProjectile.Launch(l.Id, l.Thrower, l.Target, l.Origin, l.Direction, l.Speed);
            FishyCardsPlugin.Log.LogInfo("Coconut " + l.Id + " thrown by player " + l.Thrower +
                                         " at " + (l.Target >= 0 ? "player " + l.Target : "nobody (straight on)") + ".");
        }

        internal static void ReportHit(int id, Player.PlayerData victim, Vector3 at)
        {
            NetworkManager nm = NetworkManager.Singleton;
            Hit hit = new Hit { Id = id, Victim = victim.playerIndex.Value, At = at };
            // A client asks the server. The server itself, a host or an offline game goes straight
            // to ServerHit.
            if (nm != null && nm.IsListening && !nm.IsServer) Send(nm, HitMessage, NetworkManager.ServerClientId, hit.Write);
            else ServerHit(hit);
        }

        private static void ServerHit(Hit hit)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Only the server relays the pop to the others; every peer, the server too, pops its
            // own copy below.
            if (nm != null && nm.IsListening && nm.IsServer) ToEveryone(nm, PopMessage, hit.Write);
            OnPop(hit);
        }

        private static void OnPop(Hit hit)
        {
            if (Flying.TryGetValue(hit.Id, out CoconutProjectile p) && p) p.Pop(hit.At, hit.Victim);
            // The id is removed even when the projectile is already gone, so it cannot pop twice.
            Flying.Remove(hit.Id);
        }

        // ---------------------------------------------------------------------

        private static void Send(NetworkManager nm, string message, ulong client, Action<FastBufferWriter> write)
        {
            // 64 bytes covers a Launch: three ints, two Vector3 and a float come to 40 bytes.
            using (FastBufferWriter w = new FastBufferWriter(64, Allocator.Temp))
            {
                write(w);
                nm.CustomMessagingManager.SendNamedMessage(message, client, w, NetworkDelivery.Reliable);
            }
        }

        private static void ToEveryone(NetworkManager nm, string message, Action<FastBufferWriter> write)
        {
            foreach (ulong client in nm.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId) Send(nm, message, client, write);
        }

        private struct Launch
        {
            /// <summary>
            /// A Target of -1 means nobody, so the coconut goes straight on.
            /// </summary>
            public int Id, Thrower, Target;
            public Vector3 Origin, Direction;
            public float Speed;
            /// <summary>
            /// Read must take the fields in exactly this order.
            /// </summary>
            public void Write(FastBufferWriter w) { w.WriteValueSafe(ref Id); w.WriteValueSafe(ref Thrower); w.WriteValueSafe(ref Target); w.WriteValueSafe(ref Origin); w.WriteValueSafe(ref Direction); w.WriteValueSafe(ref Speed); }
            public static Launch Read(FastBufferReader r)
            { Launch l; r.ReadValueSafe(out l.Id); r.ReadValueSafe(out l.Thrower); r.ReadValueSafe(out l.Target); r.ReadValueSafe(out l.Origin); r.ReadValueSafe(out l.Direction); r.ReadValueSafe(out l.Speed); return l; }
        }

        private struct Hit
        {
            public int Id, Victim;
            public Vector3 At;
            public void Write(FastBufferWriter w) { w.WriteValueSafe(ref Id); w.WriteValueSafe(ref Victim); w.WriteValueSafe(ref At); }
            public static Hit Read(FastBufferReader r) { Hit h; r.ReadValueSafe(out h.Id); r.ReadValueSafe(out h.Victim); r.ReadValueSafe(out h.At); return h; }
        }
    }

    /// <summary>
    /// Drives the coconut every frame: ends and starts rounds as the game's state changes, reads the throw
    /// and keeps the HUD up to date.
    /// </summary>
    internal sealed class CoconutDriver : MonoBehaviour
    {
        private GameManager.GameState _last;
        private CoconutHud _hud;

        private void Update()
        {
            // A fault in the coconut logic is caught and logged here, so it goes no further than this frame.
            try
            {
                GameManager g = GameManager.instance;
                GameManager.GameState state = g && g.networkVariables != null ? g.networkVariables.state.Value : GameManager.GameState.NULL;
                // This acts only on the frame the state changes. On entering NULL both steps run,
                // EndOfRace first and then NewRound.
                if (state != _last)
                {
                    if (state == GameManager.GameState.POST_GAME || state == GameManager.GameState.LOADING ||
                        state == GameManager.GameState.NULL)
                        Coconut.EndOfRace();
                }
                // A new maze, or back to the menu: last round's coconuts go.
                if (state != _last && (state == GameManager.GameState.NEW_MAZE || state == GameManager.GameState.NULL))
                    Coconut.NewRound();
                _last = state;
                Coconut.Tick();
                // The HUD is created inside the try, so if Create throws, _hud stays null and the
                // next frame tries again.
                if (_hud == null) _hud = CoconutHud.Create();
                _hud.Refresh(state);
            }
            catch (Exception ex) { FishyCardsPlugin.Log.LogWarning("Coconut: " + ex.Message); }
        }
    }
}
