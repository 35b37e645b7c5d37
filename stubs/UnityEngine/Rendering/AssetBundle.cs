// Stand-in for UnityEngine's AssetBundle: reads the stand-in's own plain bundle format, a JSON file:
// {
//   "assetBundle": "name",          required: marks the file as a bundle and names it
//   "materials": [ { "name", "colors": { "_BaseColor": [r,g,b,a] } } ]   (URP Lit materials)
//   "meshes": [ { "name", "vertices": [x,y,z,...] or [[x,y,z],...], "triangles": [...] } ]
//                                    (no Read/Write, as bundle meshes usually are)
//   "prefabs": [ object, ... ]      each becomes a prefab asset (Instantiate clones it)
// }
// object = { "name", "position": [x,y,z], "rotation": [x,y,z] (Euler degrees), "scale": [x,y,z],
//            "prefab": "Other" (optional: an instance of another prefab of this bundle; the keys here
//                      override its name/transform, override its components of the same type and add
//                      components/children),
//            "components": [ { "type": "LanleVo.MapKit.SDK.KitMap" or "MeshFilter" (full or short name,
//                              any loaded assembly), "fields": { "member": value } } ],
//            "children": [ object, ... ] }
// A member is a field (any access, base classes too) or else a settable property. Values follow the
// member's type: numbers, strings, bools, enums by name, Vector3 and Color as arrays (Quaternion as
// Euler degrees), arrays and List<T> as arrays, Mesh and Material by name within the bundle, and
// GameObject / Transform / Component references as a path of child names from the root of the
// prefab the value is written in ("" = that root, "Roads/Tile1"); a component reference is the first
// component of the member's type on that object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        static readonly Dictionary<string, Type> s_Types = new();
        [NonSerialized] readonly List<Object> m_Assets = new();

        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            string full = path == null ? null : Path.GetFullPath(path);
            if (full == null || !File.Exists(full))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            JObject root;
            try
            {
                root = JToken.Parse(File.ReadAllText(full)) as JObject;
            }
            catch (Exception)
            {
                root = null;
            }
            if (root?["assetBundle"] == null)
            {
                Debug.LogError("Unable to read header from archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { name = (string)root["assetBundle"] };
            try
            {
                new Reader(bundle, root).Read();
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to read AssetBundle '{path}': {e.Message}");
                bundle.Unload(true);
                return null;
            }
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var op = new AssetBundleCreateRequest(() => LoadFromFile(path));
            AsyncOperation.Schedule(op, op.Complete);
            return op;
        }

        // The bundle goes; with unloadAllLoadedObjects, the assets loaded from it too.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in m_Assets) Lifecycle.DestroyNow(a);
            Lifecycle.DestroyNow(this);
        }

        public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object
        {
            var op = new AssetBundleRequest(() => m_Assets.Where(a => a is T && a).ToArray());
            AsyncOperation.Schedule(op, op.Complete);
            return op;
        }

        // Component types by full or short name across the loaded assemblies.
        static Type FindType(string name)
        {
            if (s_Types.TryGetValue(name, out var t) && t != null) return t;
            // The engine's own assembly first, so that "MeshFilter" is UnityEngine's.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a == typeof(Object).Assembly ? 0 : 1))
            {
                Type[] types;
                try
                {
                    types = a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                if ((t = types.FirstOrDefault(x => x != null && (x.FullName == name || x.Name == name) && typeof(Component).IsAssignableFrom(x))) != null) break;
            }
            return s_Types[name] = t;
        }

        // Builds one bundle: meshes and materials first, then each prefab as an asset. Members are
        // set after every object of a prefab exists, so references may point anywhere in it.
        sealed class Reader(AssetBundle bundle, JObject root)
        {
            readonly Dictionary<string, JObject> m_Prefabs = new();
            readonly List<(object target, MemberInfo member, JToken value, GameObject scope)> m_Sets = new();

            public void Read()
            {
                foreach (var spec in Items("materials"))
                {
                    var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = (string)spec["name"] };
                    foreach (var kv in (spec["colors"] as JObject) ?? new JObject()) m.SetColor(kv.Key, (Color)Convert(kv.Value, typeof(Color), null));
                    bundle.m_Assets.Add(m);
                }
                foreach (var spec in Items("meshes"))
                {
                    var v = spec["vertices"].SelectMany(t => t is JArray inner ? inner.Values<float>() : new[] { (float)t }).ToList();
                    var mesh = new Mesh { name = (string)spec["name"], m_Readable = false };
                    mesh.SetVertices(Enumerable.Range(0, v.Count / 3).Select(i => new Vector3(v[3 * i], v[3 * i + 1], v[3 * i + 2])).ToList());
                    mesh.SetTriangles(spec["triangles"].Values<int>().ToList(), 0);
                    bundle.m_Assets.Add(mesh);
                }
                foreach (var p in Items("prefabs")) m_Prefabs[(string)p["name"] ?? ""] = p;
                foreach (var p in Items("prefabs"))
                {
                    var go = SceneBuilders.Asset(() => Build(p, null, null));
                    foreach (var (target, member, value, scope) in m_Sets) Set(target, member, value, scope);
                    m_Sets.Clear();
                    bundle.m_Assets.Add(go);
                }
            }

            IEnumerable<JObject> Items(string key) => (root[key] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();

            // Makes the object (and its subtree) under parent; scope is the root that paths in this
            // node's members start from (null: the object made here). A prefab instance's own content
            // keeps its prefab root as scope.
            GameObject Build(JObject node, Transform parent, GameObject scope)
            {
                string prefab = (string)node["prefab"];
                GameObject go = prefab != null ? Build(m_Prefabs[prefab], parent, null) : new GameObject((string)node["name"] ?? "GameObject");
                if (prefab == null && parent is not null) go.transform.SetParent(parent, false);
                scope ??= go;
                if (node["name"] != null) go.name = (string)node["name"];
                var t = go.transform;
                if (node["position"] != null) t.localPosition = (Vector3)Convert(node["position"], typeof(Vector3), null);
                if (node["rotation"] != null) t.localRotation = (Quaternion)Convert(node["rotation"], typeof(Quaternion), null);
                if (node["scale"] != null) t.localScale = (Vector3)Convert(node["scale"], typeof(Vector3), null);
                foreach (var c in (node["components"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    string typeName = (string)c["type"];
                    Type type = typeName == null ? null : FindType(typeName);
                    if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                    {
                        Debug.LogWarning($"The referenced script ({typeName}) on '{go.name}' in AssetBundle '{bundle.name}' is missing!");
                        continue;
                    }
                    // On a prefab instance a component of a type it already has is overridden, not added.
                    var comp = (prefab != null ? go.GetComponent(type) : null) ?? go.AddComponent(type);
                    foreach (var kv in (c["fields"] as JObject) ?? new JObject())
                        m_Sets.Add((comp, Member(type, kv.Key), kv.Value, scope));
                }
                foreach (var child in (node["children"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    Build(child, t, scope);
                return go;
            }

            static MemberInfo Member(Type type, string name)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    if (t.GetField(name, flags) is { } f) return f;
                    if (t.GetProperty(name, flags) is { CanWrite: true } p) return p;
                }
                throw new InvalidDataException($"{type.Name} has no member '{name}'");
            }

            void Set(object target, MemberInfo member, JToken value, GameObject scope)
            {
                if (member is FieldInfo f) f.SetValue(target, Convert(value, f.FieldType, scope));
                else ((PropertyInfo)member).SetValue(target, Convert(value, ((PropertyInfo)member).PropertyType, scope));
            }

            object Convert(JToken token, Type type, GameObject scope)
            {
                if (token == null || token.Type == JTokenType.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
                if (type == typeof(Vector3) || type == typeof(Quaternion) || type == typeof(Color))
                {
                    var n = token.Values<float>().ToArray();
                    if (type == typeof(Vector3)) return new Vector3(n[0], n[1], n[2]);
                    if (type == typeof(Quaternion)) return Quaternion.Euler(n[0], n[1], n[2]);
                    return new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1f);
                }
                if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = ((JArray)token).Select(x => Convert(x, element, scope)).ToList();
                    var list = type.IsArray ? Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(type);
                    for (int i = 0; i < items.Count; i++)
                        if (type.IsArray) list[i] = items[i];
                        else list.Add(items[i]);
                    return list;
                }
                if (typeof(Object).IsAssignableFrom(type)) return Reference((string)token, type, scope);
                // Strings, numbers, bools and enums by name.
                return token.ToObject(type);
            }

            Object Reference(string name, Type type, GameObject scope)
            {
                if (type == typeof(Mesh) || type == typeof(Material))
                    return bundle.m_Assets.FirstOrDefault(a => a.GetType() == type && a.name == name)
                        ?? throw new InvalidDataException($"no {type.Name} '{name}' in the bundle");
                if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
                {
                    Transform t = scope.transform;
                    foreach (var part in name.Split('/', StringSplitOptions.RemoveEmptyEntries))
                    {
                        Transform next = null;
                        foreach (Transform child in t)
                            if (child.name == part)
                            {
                                next = child;
                                break;
                            }
                        t = next ?? throw new InvalidDataException($"no object '{name}' under '{scope.name}'");
                    }
                    if (type == typeof(GameObject)) return t.gameObject;
                    return t.GetComponent(type) ?? throw new InvalidDataException($"no {type.Name} on '{name}' under '{scope.name}'");
                }
                throw new InvalidDataException($"references to {type.Name} are not supported in the stand-in's bundles");
            }
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        readonly Func<AssetBundle> m_Load;
        AssetBundle m_Bundle;
        bool m_Loaded;

        internal AssetBundleCreateRequest(Func<AssetBundle> load) { m_Load = load; }

        // Reading it before the load finished completes the load now, as in Unity.
        public AssetBundle assetBundle
        {
            get
            {
                Complete();
                return m_Bundle;
            }
        }

        internal void Complete()
        {
            if (!m_Loaded)
            {
                m_Loaded = true;
                m_Bundle = m_Load();
            }
            Finish();
        }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        readonly Func<Object[]> m_Load;
        Object[] m_Assets;

        internal AssetBundleRequest(Func<Object[]> load) { m_Load = load; }

        public Object[] allAssets
        {
            get
            {
                Complete();
                return m_Assets;
            }
        }

        internal void Complete()
        {
            m_Assets ??= m_Load();
            Finish();
        }
    }
}
