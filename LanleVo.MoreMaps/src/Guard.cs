using System;
using System.Collections.Generic;

namespace LanleVo.MoreMaps
{
    internal static class Guard
    {
        /// <summary>
        /// Keys are system, exception type and message; the set only grows, so a repeating error
        /// costs one log line for the life of the process.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();

        // An exception escaping a patch body or an Update entry point can break the game,
        // so those are wrapped in this. Each distinct error is logged once.
        internal static void Run(string system, Action body)
        {
            try { body(); }
            catch (Exception e) { Report(system, e); }
        }

        internal static void Report(string system, Exception e)
        {
            // HashSet.Add returns false for a key already present, which suppresses the repeat.
            if (Reported.Add(system + "|" + e.GetType().Name + "|" + e.Message))
                Plugin.Log.LogError($"{system}: {e}");
        }
    }
}
