// Stand-in for BepInEx 6's logging: "[Level  :Source] message" lines to the console and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static readonly object Gate = new object();
        readonly string source;

        public ManualLogSource(string sourceName) { source = sourceName; }

        void Log(string level, object data)
        {
            string line = $"[{level,-7}:{source}] {data}";
            lock (Gate)
            {
                Console.WriteLine(line);
                // Writes each line straight to the console and the log file, where BepInEx's
                // ManualLogSource raises LogEvent for its registered listeners.
                if (Paths.BepInExRootPath != null && Directory.Exists(Paths.BepInExRootPath))
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }

        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);
    }
}
