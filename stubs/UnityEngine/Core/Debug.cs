// Stand-in for UnityEngine's Debug, Application, Screen, Cursor and Resources.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) =>
            Application.Log(LogType.Exception, $"{exception.GetType().FullName}: {exception.Message}", exception.StackTrace ?? "");

        static void Write(LogType type, object message) =>
            Application.Log(type, message is null ? "Null" : message.ToString(), type == LogType.Error ? Environment.StackTrace : "");
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        // Each Unity log line, as Unity reports it (BepInEx-style listeners subscribe here).
        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        // Stand-in only: set by Quit, for the host to read (the process is not ended); a test host clears it to go on.
        public static bool quitRequested { get; set; }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (quitRequested) return;
            quitRequested = true;
            Lifecycle.Broadcast("OnApplicationQuit");
            try
            {
                quitting?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static void Log(LogType type, string condition, string stackTrace)
        {
            string prefix = type switch { LogType.Warning => "[Warning] ", LogType.Log => "", _ => "[Error] " };
            Console.WriteLine(prefix + condition);
            if (type == LogType.Exception) Console.WriteLine(stackTrace);
            try
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.WriteLine("[Error] logMessageReceived handler failed: " + e);
            }
        }
    }

    public static class Screen
    {
        internal static int s_Width = 1920, s_Height = 1080;
        public static int width => s_Width;
        public static int height => s_Height;
    }

    public enum CursorLockMode
    {
        None = 0
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Resources
    {
        // Every live object of the type: inactive ones, prefab assets and hidden ones included.
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.LiveObjects(type).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects<T>().ToArray();
    }
}
