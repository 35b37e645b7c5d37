// Stand-in for Unity's native message dispatch and object lifecycle: Awake/OnEnable/Start/OnDisable/
// OnDestroy ordering, deferred destruction, and the reflection-found MonoBehaviour messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    internal static class Messages
    {
        sealed class Entry
        {
            public MethodInfo method;
            public int arity;
        }

        static readonly Dictionary<(Type, string, bool), Entry> s_Cache = new();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // The message method on the runtime type, private and inherited ones included; most derived
        // wins. Without an argument only a parameterless method counts; with one, a one-parameter
        // method is preferred (Unity also takes OnCollisionEnter() and the like without it).
        static Entry Find(Type type, string name, bool withArg)
        {
            if (s_Cache.TryGetValue((type, name, withArg), out var e)) return e;
            for (Type t = type; e == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject)
                 && t != typeof(object); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(Flags))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    int n = m.GetParameters().Length;
                    if (n == 1 && withArg) { e = new Entry { method = m, arity = 1 }; break; }
                    if (n == 0) e ??= new Entry { method = m, arity = 0 };
                }
            }
            return s_Cache[(type, name, withArg)] = e;
        }

        internal static bool Has(Type type, string name) => Find(type, name, false) != null;

        // Calls the message if the target's type has it; an exception is logged, as Unity does.
        internal static object Call(Object target, string name, object arg = null)
        {
            var e = Find(target.GetType(), name, arg != null);
            if (e == null) return null;
            if (e.arity == 1 && !e.method.GetParameters()[0].ParameterType.IsInstanceOfType(arg)) return null;
            try
            {
                return e.method.Invoke(target, e.arity == 1 ? new[] { arg } : null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex, target);
                return null;
            }
        }

        // Delivers a message to the MonoBehaviours of go. Unity sends physics messages
        // (OnTrigger*/OnCollision*) and SendMessage to disabled behaviours too; pass
        // requireEnabled for messages that only go to enabled ones.
        internal static void Send(GameObject go, string message, object arg = null, bool requireEnabled = false)
        {
            if (go is null || !go.m_Alive) return;
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour b && b.m_Alive && b.m_Awoken && (!requireEnabled || b.m_EnableCalled))
                    Call(b, message, arg);
        }
    }

    internal static class Lifecycle
    {
        internal static GameObject s_Constructing;
        internal static readonly List<MonoBehaviour> s_Behaviours = new();
        static int s_Batch;
        static readonly List<Component> s_Pending = new();
        static readonly List<(Object obj, double due)> s_Destroys = new();

        // Constructs a component on go (its constructor can see gameObject); no messages.
        internal static Component Attach(GameObject go, Type type)
        {
            var prev = s_Constructing;
            s_Constructing = go;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                s_Constructing = prev;
            }
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb) s_Behaviours.Add(mb);
            if (s_Batch > 0)
            {
                c.m_Pending = true;
                s_Pending.Add(c);
            }
            return c;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError($"AddComponent asking for invalid type '{type}'.");
                return null;
            }
            if (!go.m_Alive)
            {
                Debug.LogError("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
                return type == typeof(RectTransform) && go.m_Transform is not RectTransform ? ReplaceTransform(go) : null;
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                if (!t.IsDefined(typeof(DisallowMultipleComponent), false)) continue;
                if (go.GetComponent(t) is not null)
                {
                    Debug.LogError($"The component {type.Name} can't be added because {go.name} already contains the same component.");
                    return null;
                }
                break;
            }
            // [RequireComponent] is not handled, so only the requested type is attached. Unity
            // adds the required components as well.
            var c = Attach(go, type);
            if (!c.m_Pending && go.activeInHierarchy)
            {
                Awake(c);
                if (c.m_Alive && go.activeInHierarchy) Enable(c);
            }
            return c;
        }

        static RectTransform ReplaceTransform(GameObject go)
        {
            Transform old = go.m_Transform;
            var rt = (RectTransform)Attach(go, typeof(RectTransform));
            go.m_Components.Remove(rt);
            go.m_Components[0] = rt;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent is not null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            foreach (var child in old.m_Children)
            {
                child.m_Parent = rt;
                rt.m_Children.Add(child);
            }
            go.m_Transform = rt;
            rt.localRotation = old.m_LocalRotation;
            rt.localScale = old.m_LocalScale;
            rt.localPosition = old.m_LocalPosition;
            rt.m_Awoken = old.m_Awoken;
            rt.m_EnableCalled = old.m_EnableCalled;
            old.Kill();
            rt.RectMaybeChanged();
            return rt;
        }

        // --- Batches: components made inside get Awake/OnEnable when the outermost batch ends
        // (scene builders and Instantiate, like Unity's load-then-awake). ---

        internal static void BeginBatch() => s_Batch++;

        internal static void EndBatch()
        {
            if (--s_Batch > 0) return;
            while (s_Pending.Count > 0)
            {
                var list = s_Pending.ToArray();
                s_Pending.Clear();
                foreach (var c in list) c.m_Pending = false;
                foreach (var c in list)
                {
                    if (!c.m_Alive || !c.m_GameObject.activeInHierarchy) continue;
                    if (!c.m_Awoken) Awake(c);
                    if (c.m_Alive && c.m_GameObject.activeInHierarchy) Enable(c);
                }
            }
        }

        // --- Messages ---

        internal static void Awake(Component c)
        {
            c.m_Awoken = true;
            if (c is MonoBehaviour) Messages.Call(c, "Awake");
        }

        internal static void Enable(Component c)
        {
            if (c.m_EnableCalled || (c is Behaviour b && !b.m_Enabled)) return;
            c.m_EnableCalled = true;
            c.OnEnableInternal();
            if (c is MonoBehaviour) Messages.Call(c, "OnEnable");
        }

        internal static void Disable(Component c)
        {
            if (!c.m_EnableCalled) return;
            c.m_EnableCalled = false;
            if (c is MonoBehaviour) Messages.Call(c, "OnDisable");
            c.OnDisableInternal();
        }

        internal static void Start(MonoBehaviour b)
        {
            b.m_Started = true;
            if (Messages.Call(b, "Start") is IEnumerator e && b.m_Alive && b.m_GameObject.activeInHierarchy) b.StartCoroutine(e);
        }

        internal static void ScriptableAwake(ScriptableObject so)
        {
            Messages.Call(so, "Awake");
            if (so.m_Alive) Messages.Call(so, "OnEnable");
        }

        // Called after activeSelf or the parent changed; sends OnEnable/OnDisable where the
        // active-in-hierarchy state flipped.
        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was == now) return;
            if (now) Activate(go);
            else Deactivate(go);
        }

        static void Activate(GameObject go)
        {
            if (!go.m_Alive || !go.activeInHierarchy) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!c.m_Alive || c.m_Pending) continue;
                if (!go.activeInHierarchy) return;
                if (!c.m_Awoken) Awake(c);
                if (c.m_Alive && go.activeInHierarchy) Enable(c);
            }
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) Activate(child.m_GameObject);
        }

        static void Deactivate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (!c.m_Alive) continue;
                Disable(c);
                if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            }
            foreach (var child in go.m_Transform.m_Children.ToArray()) Deactivate(child.m_GameObject);
        }

        // A frame's message pass over the started behaviours that got OnEnable. Behaviours made
        // during the pass (or not yet started) wait for the next Start pass, as in Unity.
        internal static void Loop(string message)
        {
            // Behaviours run in the order they were attached. Unity orders them by script
            // execution order, including [DefaultExecutionOrder], and that is ignored here.
            foreach (var b in s_Behaviours.ToArray())
                if (b.m_Alive && b.m_EnableCalled && b.m_Started && Messages.Has(b.GetType(), message))
                    Messages.Call(b, message);
        }

        // Start for the enabled behaviours that have not had it (before FixedUpdate and Update).
        internal static void StartPass()
        {
            s_Behaviours.RemoveAll(b => !b.m_Alive);
            foreach (var b in s_Behaviours.ToArray())
                if (b.m_Alive && b.m_EnableCalled && !b.m_Started) Start(b);
        }

        internal static void Broadcast(string message)
        {
            foreach (var b in s_Behaviours.ToArray())
                if (b.m_Alive && b.m_EnableCalled) Messages.Call(b, message);
        }

        // --- Destroy ---

        internal static void QueueDestroy(Object obj, float t)
        {
            if (obj is null || !obj.m_Alive) return;
            s_Destroys.Add((obj, t > 0f ? Time.timeAsDouble + t : double.NegativeInfinity));
        }

        internal static void ProcessDestroys()
        {
            // FrameDriver.Step calls this once per frame, after the end-of-frame coroutines have
            // resumed. Unity finishes pending destroys before rendering, and so before
            // WaitForEndOfFrame routines run.
            double now = Time.timeAsDouble;
            for (int i = 0; i < s_Destroys.Count; i++)
            {
                var (obj, due) = s_Destroys[i];
                if (due > now) continue;
                s_Destroys.RemoveAt(i--);
                DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || !obj.m_Alive) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError($"Can't destroy Transform component of '{t.name}'. If you want to destroy the game object, please call 'Destroy' on the game object instead. Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    if (c.m_GameObject.m_Destroying) break;
                    Disable(c);
                    if (c is MonoBehaviour mb)
                    {
                        Coroutines.StopAll(mb);
                        if (c.m_Awoken) Messages.Call(c, "OnDestroy");
                    }
                    c.OnDestroyInternal();
                    c.m_GameObject.m_Components.Remove(c);
                    s_Pending.Remove(c);
                    c.Kill();
                    break;
                case ScriptableObject so:
                    Messages.Call(so, "OnDisable");
                    Messages.Call(so, "OnDestroy");
                    so.OnDestroyInternal();
                    so.Kill();
                    break;
                default:
                    obj.OnDestroyInternal();
                    obj.Kill();
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroying) return;
            var all = new List<GameObject>();
            Tree(go, all);
            foreach (var g in all) g.m_Destroying = true;
            Deactivate(go);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c is MonoBehaviour && c.m_Awoken && c.m_Alive) Messages.Call(c, "OnDestroy");
                    c.OnDestroyInternal();
                }
            Transform parent = go.m_Transform.m_Parent;
            if (parent is not null) parent.m_Children.Remove(go.m_Transform);
            else go.m_Scene.roots.Remove(go);
            foreach (var g in all)
            {
                foreach (var c in g.m_Components)
                {
                    s_Pending.Remove(c);
                    c.Kill();
                }
                g.OnDestroyInternal();
                g.Kill();
            }
        }

        internal static void Tree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var child in go.m_Transform.m_Children) Tree(child.m_GameObject, into);
        }
    }
}
