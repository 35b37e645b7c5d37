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
        public static void LogException(Exception exception, Object context)
        {
            Write(LogType.Exception, $"{exception.GetType().FullName}: {exception.Message}");
            Console.WriteLine(exception.StackTrace ?? "");
        }

        static void Write(LogType type, object message) =>
            Console.WriteLine(type switch { LogType.Warning => "[Warning] ", LogType.Log => "", _ => "[Error] " } + (message is null ? "Null" : message.ToString()));
    }

    public static class Application
    {
        // Stand-in only: set by Quit, for the host to read (the process is not ended); a test host clears it to go on.
        public static bool quitRequested { get; set; }

        public static void Quit()
        {
            if (quitRequested) return;
            quitRequested = true;
            Lifecycle.Broadcast("OnApplicationQuit");
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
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
