// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode), plus SceneBuilders:
// a stand-in-only registry (not a Unity name) of the code that builds each scene's content.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0
    }

    // A scene's state; Scene is a handle to one. Roots are kept in sibling order.
    internal sealed class SceneData
    {
        internal int handle;
        internal string name;
        internal bool loaded = true;
        internal readonly List<GameObject> roots = new();
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }

        internal SceneData Data => SceneManager.Get(m_Handle);
        public string name => Data?.name;
        public bool IsValid() => Data is { loaded: true };

        public GameObject[] GetRootGameObjects()
        {
            if (!IsValid()) throw new ArgumentException("The scene is invalid.");
            return Data.roots.ToArray();
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        static int s_NextHandle;
        static readonly Dictionary<int, SceneData> s_Scenes = new();
        static readonly List<SceneData> s_Loaded = new();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> s_Pending = new();
        static readonly Stack<SceneData> s_Building = new();
        static SceneData s_Active;

        // Prefab assets live outside any scene: this holder is never loaded and has no handle.
        internal static readonly SceneData s_Assets = new() { name = null, loaded = false };
        internal static readonly SceneData s_DontDestroy;

        static SceneManager()
        {
            s_Active = NewScene("");
            s_DontDestroy = NewScene("DontDestroyOnLoad");
            s_Loaded.Remove(s_DontDestroy);
        }

        static SceneData NewScene(string name)
        {
            var d = new SceneData { handle = ++s_NextHandle, name = name };
            s_Scenes[d.handle] = d;
            s_Loaded.Add(d);
            return d;
        }

        internal static SceneData Get(int handle) => s_Scenes.TryGetValue(handle, out var d) ? d : null;

        // Where a new root GameObject goes: the scene being built, the asset holder, or the active scene.
        internal static SceneData TargetForNewObjects => s_Building.Count > 0 ? s_Building.Peek() : s_Active;
        internal static void PushTarget(SceneData scene) => s_Building.Push(scene);
        internal static void PopTarget() => s_Building.Pop();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene(s_Active.handle);

        // Like Unity's, the load happens at the start of the next frame.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (Resolve(sceneName) is { } name) s_Pending.Add((name, mode, null));
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (Resolve(sceneName) is not { } name) return null;
            var op = new AsyncOperation();
            s_Pending.Add((name, mode, op));
            return op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go is null || !go.m_Alive) throw new ArgumentException("The GameObject is null or destroyed.");
            if (go.m_Transform.m_Parent is not null) throw new ArgumentException("Gameobject is not a root in a scene");
            if (scene.Data is not { loaded: true } target) throw new ArgumentException("The scene is invalid or not loaded.");
            MoveRoot(go, target);
        }

        internal static void MoveRoot(GameObject go, SceneData target)
        {
            if (go.m_Scene == target) return;
            bool was = go.activeInHierarchy;
            go.m_Scene.roots.Remove(go);
            go.m_Scene = target;
            target.roots.Add(go);
            Lifecycle.ActiveChanged(go, was);
        }

        static string Resolve(string sceneName)
        {
            string key = sceneName != null && sceneName.Contains('/') ? Path.GetFileNameWithoutExtension(sceneName) : sceneName;
            if (key != null && SceneBuilders.Find(key) is { } found) return found;
            Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.\nTo add a scene to the build settings use the menu File->Build Settings...");
            return null;
        }

        // Called by FrameDriver at the start of a frame.
        internal static void ProcessPending()
        {
            // Loads asked for while these run (e.g. from sceneLoaded) wait for the next frame.
            for (int n = s_Pending.Count; n > 0; n--)
            {
                var (name, mode, op) = s_Pending[0];
                s_Pending.RemoveAt(0);
                Load(name, mode);
                op?.Finish();
            }
        }

        static void Load(string name, LoadSceneMode mode)
        {
            // Single, the only mode: every loaded scene is unloaded and the new one becomes active.
            SceneData old = s_Active;
            foreach (var scene in s_Loaded.ToArray())
            {
                foreach (var root in scene.roots.ToArray())
                {
                    // Objects flagged DontSave survive scene loads in Unity.
                    if ((root.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) MoveRoot(root, s_DontDestroy);
                    else Lifecycle.DestroyNow(root);
                }
                scene.loaded = false;
                s_Loaded.Remove(scene);
            }
            SceneData data = s_Active = NewScene(name);
            PushTarget(data);
            Lifecycle.BeginBatch();
            try
            {
                FrameDriver.Raise(SceneBuilders.Get(name));
            }
            finally
            {
                PopTarget();
                Lifecycle.EndBatch();
            }
            FrameDriver.Raise(() => activeSceneChanged?.Invoke(new Scene(old.handle), new Scene(data.handle)));
            FrameDriver.Raise(() => sceneLoaded?.Invoke(new Scene(data.handle), mode));
        }
    }
}

namespace UnityEngine
{
    public static class SceneBuilders
    {
        // By name, any case; each entry keeps the name as first registered.
        static readonly Dictionary<string, (Action build, string name)> s_Builders = new(StringComparer.OrdinalIgnoreCase);

        // The build runs when the scene loads; objects it creates belong to the new scene and get
        // Awake/OnEnable after it returns, then sceneLoaded fires.
        public static void Register(string sceneName, Action build)
        {
            s_Builders[sceneName] = (build, s_Builders.TryGetValue(sceneName, out var old) ? old.name : sceneName);
        }

        // Runs build with new GameObjects made as prefab assets: outside any scene, never awoken or
        // updated, kept across scene loads, found by Resources.FindObjectsOfTypeAll only;
        // Instantiate clones them into the active scene.
        public static T Asset<T>(Func<T> build)
        {
            SceneManagement.SceneManager.PushTarget(SceneManagement.SceneManager.s_Assets);
            try
            {
                return build();
            }
            finally
            {
                SceneManagement.SceneManager.PopTarget();
            }
        }

        internal static string Find(string name) => s_Builders.TryGetValue(name, out var entry) ? entry.name : null;
        internal static Action Get(string name) => s_Builders[name].build;
    }
}
