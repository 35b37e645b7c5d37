using System;
using HarmonyLib;
using Player;
using Game;
using Game.Levels;
using Sounds;
using Unity.Netcode;
using UnityEngine;
using Utils;
using World;

namespace LanleVo.MapKit.Loader
{
    /// Race timing shared by the loader's map features: synced game time and
    /// the race start the host sends to its clients.
    internal static class RaceClock
    {
        /// Synced game time: server time while a network session is running,
        /// Unity's own clock otherwise.
        public static double Now
        {
            get
            {
                // Reading the server clock can throw while a session is starting or shutting down;
                // any failure falls back to Unity's clock.
                try
                {
                    NetworkManager network = NetworkManager.Singleton;
                    // Only a listening manager has a server clock, so a menu or offline race uses
                    // Time.time.
                    if (network != null && network.IsListening)
                        return TimeUtils.CurrentTimeOnServerSec;
                }
                catch (Exception) { }
                return Time.time;
            }
        }

        /// Synced time the race itself starts (double.NaN when unknown: no
        /// start time has arrived this session).
        public static double RaceStart = double.NaN;

        /// Seconds since the race start, -1 while it is unknown.
        public static float SinceStart => double.IsNaN(RaceStart)
            ? -1f : (float)(Now - RaceStart);

        /// The current race, counted from 1.
        public static int Race()
        {
            GameManager game = GameManager.instance;
            if (game == null || game.networkVariables == null) return 1;
            // With a racing first round, round index 0 is already race 1, so the index is shifted
            // up by one.
            int index = game.networkVariables.roundIndex.Value
                + (game.networkVariables.currentGameRules.Value.isFirstRoundRacing ? 1 : 0);

            // The countdown between rounds counts towards the next one already.
            GameManager.GameState state = game.networkVariables.state.Value;
            if (state == GameManager.GameState.CountdownToNextRace
                || state == GameManager.GameState.CountdownToNextRound)
                index++;
            // Never below 1, so a race-from-1 rule still applies before the first round.
            return Mathf.Max(1, index);
        }

        /// The local player's car, or the car it watches while spectating.
        public static PlayerData CarOnScreen()
        {
            if (GameManager.Players == null) return null;
            PlayerData you = null;
            foreach (PlayerData player in GameManager.Players)
            {
                // Local index 0 picks the first local player when several share one machine.
                if (player == null || !player.IsOwner || player.LocalIndex != 0) continue;
                you = player;
                break;
            }
            if (you != null && you.IsSpectating)
            {
                PlayerData watched = you.GetCurrentSpectator();
                if (watched != null) return watched;
            }
            return you;
        }

        /// Phase in [0,1) of a cycle of the given period at the current game time.
        public static float Cycle(float period, float phase)
            => Cycle(period, phase, Now);

        /// The phase at an arbitrary game time.
        public static float Cycle(float period, float phase, double at)
        {
            // The period is floored at 0.1 s to avoid dividing by zero. Example: period 4, phase
            // 0.25, time 10 gives 2.5 + 0.25 = 2.75, so the phase is 0.75.
            double t = at / Math.Max(0.1, period) + phase;
            return (float)(t - Math.Floor(t));
        }
    }

    /// Records the race start the host sends to its clients.
    [HarmonyPatch(typeof(GameManager), "SendStartTimeClientRpc")]
    internal static class RaceStartPatch
    {
        /// <summary>
        /// Runs before the RPC body, so the start is known even if the game's own handler returns
        /// early.
        /// </summary>
        static void Prefix(double serverTime, double offsetSeconds)
            => RaceClock.RaceStart = serverTime + offsetSeconds;
    }


}
