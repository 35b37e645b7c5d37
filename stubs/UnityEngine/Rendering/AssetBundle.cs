// Stand-in for UnityEngine's AssetBundle: reads the stand-in's own plain bundle format, a JSON file:
// {
//   "assetBundle": "name",          required: marks the file as a bundle and names it
//   "materials": [ { "name", "shader" (default "Universal Render Pipeline/Lit"),
//                    "colors": { "_BaseColor": [r,g,b,a] }, "floats": { "_Smoothness": 0.5 } } ],
//   "meshes": [ { "name", "vertices": [x,y,z,...] or [[x,y,z],...], "normals" (optional, same form),
//                 "uv" (optional, [u,v,...] or [[u,v],...]), "triangles": [...] or
//                 "submeshes": [[...],[...]], "indexFormat": 16|32 (optional), "readable": false } ],
//   "prefabs": [ object, ... ]      each becomes a prefab asset (Instantiate clones it)
// }
// object = { "name", "active": true, "layer": 0, "tag": "Untagged", "position": [x,y,z],
//            "rotation": [x,y,z] (Euler degrees) or [x,y,z,w], "scale": [x,y,z],
//            "prefab": "Other" (optional: an instance of another prefab of this bundle; the keys here
//                      override its name/active/layer/tag/transform and add components/children),
//            "components": [ { "type": "LanleVo.MapKit.SDK.KitMap" or "MeshFilter" (full or short name,
//                              any loaded assembly), "enabled": true, "fields": { "member": value } } ],
//            "children": [ object, ... ] }
// A member is a field (any access, base classes too) or else a settable property. Values follow the
// member's type: numbers, strings, bools, enums as numbers or names, Vector2/3/4 and Quaternion as arrays
// (3 numbers for a Quaternion are Euler degrees), Color as [r,g,b(,a)] or "#RRGGBB(AA)", arrays and
// List<T> as arrays, [Serializable] classes/structs as objects, Mesh and Material by name within the
// bundle (an unlisted material name makes a plain Lit material), and GameObject / Transform /
// Component references as a path of child names from the root of the prefab the value is written in
// ("" = that root, "Roads/Tile1"); a component reference is the first component of the member's
// type on that object.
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
        static readonly Dictionary<string, AssetBundle> s_Loaded = new(StringComparer.Ordinal);
        static readonly Dictionary<string, Type> s_Types = new();
        [NonSerialized] string m_Path;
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
            if (s_Loaded.ContainsKey(full))
            {
                Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded.");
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
            var bundle = new AssetBundle { m_Path = full };
            bundle.name = (string)root["assetBundle"] is { Length: > 0 } n ? n : Path.GetFileName(full);
            try
            {
                new Reader(bundle, root).Read();
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to read AssetBundle '{path}': {e.Message}");
                foreach (var a in bundle.m_Assets) Lifecycle.DestroyNow(a);
                Lifecycle.DestroyNow(bundle);
                return null;
            }
            s_Loaded[full] = bundle;
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var op = new AssetBundleCreateRequest(() => LoadFromFile(path));
            AsyncOperation.Schedule(op, op.Complete);
            return op;
        }

        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();
        public Object[] LoadAllAssets(Type type) => m_Assets.Where(a => a && type.IsInstanceOfType(a)).ToArray();

        public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object => LoadAllAssetsAsync(typeof(T));
        public AssetBundleRequest LoadAllAssetsAsync(Type type)
        {
            var op = new AssetBundleRequest(() => LoadAllAssets(type));
            AsyncOperation.Schedule(op, op.Complete);
            return op;
        }

        // By object name or by the name GetAllAssetNames gives, without case.
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type) =>
            m_Assets.FirstOrDefault(a => a && type.IsInstanceOfType(a)
                && (string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(AssetName(a), name, StringComparison.OrdinalIgnoreCase)));

        public string[] GetAllAssetNames() => m_Assets.Where(a => a).Select(AssetName).ToArray();

        static string AssetName(Object a) =>
            a.name.ToLowerInvariant() + (a is GameObject ? ".prefab" : a is Material ? ".mat" : ".asset");

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (m_Path != null) s_Loaded.Remove(m_Path);
            if (unloadAllLoadedObjects)
                foreach (var a in m_Assets) Lifecycle.DestroyNow(a);
            Lifecycle.DestroyNow(this);
        }

        // Component types by full or short name across the loaded assemblies.
        static Type FindType(string name)
        {
            if (s_Types.TryGetValue(name, out var t) && t != null) return t;
            t = Type.GetType(name);
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a == typeof(Object).Assembly ? 0 : 1).ToArray();
            foreach (var a in assemblies)
            {
                if (t != null) break;
                t = a.GetType(name);
            }
            foreach (var a in assemblies)
            {
                if (t != null) break;
                try
                {
                    t = a.GetTypes().FirstOrDefault(x => x.Name == name && typeof(Component).IsAssignableFrom(x));
                }
                catch (ReflectionTypeLoadException e)
                {
                    t = e.Types.FirstOrDefault(x => x != null && x.Name == name && typeof(Component).IsAssignableFrom(x));
                }
            }
            return s_Types[name] = t;
        }

        // Builds one bundle: meshes and materials first, then each prefab as an asset. Members are
        // set after every object of a prefab exists, so references may point anywhere in it.
        sealed class Reader
        {
            readonly AssetBundle m_Bundle;
            readonly JObject m_Root;
            readonly Dictionary<string, Mesh> m_Meshes = new();
            readonly Dictionary<string, Material> m_Materials = new();
            readonly Dictionary<string, JObject> m_Prefabs = new();
            readonly List<(object target, MemberInfo member, JToken value, GameObject scope)> m_Sets = new();
            readonly HashSet<string> m_Building = new();

            public Reader(AssetBundle bundle, JObject root)
            {
                m_Bundle = bundle;
                m_Root = root;
            }

            public void Read()
            {
                foreach (var m in Items("materials")) MakeMaterial((string)m["name"], m);
                foreach (var m in Items("meshes")) MakeMesh(m);
                foreach (var p in Items("prefabs")) m_Prefabs[(string)p["name"] ?? ""] = p;
                foreach (var p in Items("prefabs"))
                {
                    var go = SceneBuilders.Asset(() => Build(p, null, null));
                    foreach (var (target, member, value, scope) in m_Sets) Set(target, member, value, scope);
                    m_Sets.Clear();
                    m_Bundle.m_Assets.Add(go);
                }
            }

            IEnumerable<JObject> Items(string key) => (m_Root[key] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();

            Material MakeMaterial(string name, JObject spec)
            {
                var shaderName = (string)spec?["shader"] ?? "Universal Render Pipeline/Lit";
                var shader = Shader.Find(shaderName);
                if (!shader)
                {
                    Debug.LogWarning($"AssetBundle '{m_Bundle.name}': shader '{shaderName}' not found; material '{name}' uses Lit.");
                    shader = Shader.Find("Universal Render Pipeline/Lit");
                }
                var m = new Material(shader) { name = name ?? "" };
                foreach (var kv in (spec?["colors"] as JObject) ?? new JObject()) m.SetColor(kv.Key, (Color)Convert(kv.Value, typeof(Color), null));
                foreach (var kv in (spec?["floats"] as JObject) ?? new JObject()) m.SetFloat(kv.Key, (float)kv.Value);
                m_Materials[m.name] = m;
                m_Bundle.m_Assets.Add(m);
                return m;
            }

            void MakeMesh(JObject spec)
            {
                var v = Floats(spec["vertices"]);
                var mesh = new Mesh { name = (string)spec["name"] ?? "" };
                var vertices = new List<Vector3>();
                for (int i = 0; i + 2 < v.Count; i += 3) vertices.Add(new Vector3(v[i], v[i + 1], v[i + 2]));
                mesh.indexFormat = (int?)spec["indexFormat"] == 32 || vertices.Count > 65535 ? Rendering.IndexFormat.UInt32 : Rendering.IndexFormat.UInt16;
                mesh.SetVertices(vertices);
                if (spec["normals"] != null)
                {
                    var n = Floats(spec["normals"]);
                    var normals = new List<Vector3>();
                    for (int i = 0; i + 2 < n.Count; i += 3) normals.Add(new Vector3(n[i], n[i + 1], n[i + 2]));
                    mesh.SetNormals(normals);
                }
                if (spec["uv"] != null)
                {
                    var u = Floats(spec["uv"]);
                    var uv = new List<Vector2>();
                    for (int i = 0; i + 1 < u.Count; i += 2) uv.Add(new Vector2(u[i], u[i + 1]));
                    mesh.SetUVs(0, uv);
                }
                var subs = spec["submeshes"] is JArray s ? s.Select(t => t.Values<int>().ToList()).ToList()
                    : new List<List<int>> { spec["triangles"]?.Values<int>().ToList() ?? new List<int>() };
                mesh.subMeshCount = subs.Count;
                for (int i = 0; i < subs.Count; i++) mesh.SetTriangles(subs[i], i);
                mesh.RecalculateBounds();
                mesh.m_Readable = (bool?)spec["readable"] ?? false;
                m_Meshes[mesh.name] = mesh;
                m_Bundle.m_Assets.Add(mesh);
            }

            static List<float> Floats(JToken t)
            {
                var result = new List<float>();
                if (t == null) return result;
                foreach (var item in t)
                    if (item is JArray inner) result.AddRange(inner.Values<float>());
                    else result.Add((float)item);
                return result;
            }

            // Makes the object (and its subtree) under parent; scope is the root that paths in this
            // node's members start from (null: the object made here). A prefab instance's own content
            // keeps its prefab root as scope.
            GameObject Build(JObject node, Transform parent, GameObject scope)
            {
                GameObject go;
                string prefab = (string)node["prefab"];
                if (prefab != null)
                {
                    if (!m_Prefabs.TryGetValue(prefab, out var inner)) throw new InvalidDataException($"no prefab '{prefab}' in the bundle");
                    if (!m_Building.Add(prefab)) throw new InvalidDataException($"prefab '{prefab}' contains itself");
                    go = Build(inner, parent, null);
                    m_Building.Remove(prefab);
                }
                else
                {
                    go = new GameObject((string)node["name"] ?? "GameObject");
                    if (parent is not null) go.transform.SetParent(parent, false);
                }
                scope ??= go;
                if (node["name"] != null) go.name = (string)node["name"];
                if (node["layer"] != null) go.layer = (int)node["layer"];
                if (node["tag"] != null) go.tag = (string)node["tag"];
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
                        Debug.LogWarning($"The referenced script ({typeName}) on '{go.name}' in AssetBundle '{m_Bundle.name}' is missing!");
                        continue;
                    }
                    // On a prefab instance a component of a type it already has is overridden, not added.
                    var comp = typeof(Transform).IsAssignableFrom(type) ? go.transform
                        : (prefab != null ? go.GetComponent(type) : null) ?? go.AddComponent(type);
                    if (comp is null) continue;
                    if (comp is Behaviour b && c["enabled"] != null) b.enabled = (bool)c["enabled"];
                    foreach (var kv in (c["fields"] as JObject) ?? new JObject())
                        m_Sets.Add((comp, Member(type, kv.Key), kv.Value, scope));
                }
                foreach (var child in (node["children"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    Build(child, t, scope);
                if (node["active"] != null) go.SetActive((bool)node["active"]);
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
                if (type == typeof(string)) return (string)token;
                if (type.IsEnum) return token.Type == JTokenType.String ? Enum.Parse(type, (string)token, true) : Enum.ToObject(type, (long)token);
                if (type.IsPrimitive) return token.ToObject(type);
                if (type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4) || type == typeof(Quaternion))
                {
                    var n = token is JObject o ? new[] { "x", "y", "z", "w" }.Where(k => o[k] != null).Select(k => (float)o[k]).ToArray() : token.Values<float>().ToArray();
                    float At(int i) => i < n.Length ? n[i] : 0f;
                    if (type == typeof(Vector2)) return new Vector2(At(0), At(1));
                    if (type == typeof(Vector3)) return new Vector3(At(0), At(1), At(2));
                    if (type == typeof(Vector4)) return new Vector4(At(0), At(1), At(2), At(3));
                    return n.Length == 3 ? Quaternion.Euler(n[0], n[1], n[2]) : new Quaternion(At(0), At(1), At(2), At(3));
                }
                if (type == typeof(Color) || type == typeof(Color32))
                {
                    Color c;
                    if (token.Type == JTokenType.String) c = Hex((string)token);
                    else
                    {
                        var n = token is JObject o ? new[] { "r", "g", "b", "a" }.Select(k => o[k] == null ? 1f : (float)o[k]).ToArray() : token.Values<float>().ToArray();
                        c = new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1f);
                    }
                    return type == typeof(Color) ? c : (Color32)c;
                }
                if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = ((JArray)token).Select(x => Convert(x, element, scope)).ToList();
                    if (type.IsArray)
                    {
                        var array = Array.CreateInstance(element, items.Count);
                        for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                        return array;
                    }
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (var item in items) list.Add(item);
                    return list;
                }
                if (typeof(Object).IsAssignableFrom(type)) return Reference((string)token, type, scope);
                if (token is JObject fields)
                {
                    object result = Activator.CreateInstance(type, true);
                    foreach (var kv in fields) Set(result, Member(type, kv.Key), kv.Value, scope);
                    return result;
                }
                return token.ToObject(type);
            }

            Object Reference(string name, Type type, GameObject scope)
            {
                if (type == typeof(Mesh))
                {
                    if (m_Meshes.TryGetValue(name, out var mesh)) return mesh;
                    throw new InvalidDataException($"no mesh '{name}' in the bundle");
                }
                if (type == typeof(Material)) return m_Materials.TryGetValue(name, out var m) ? m : MakeMaterial(name, null);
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

            static Color Hex(string s)
            {
                s = s.TrimStart('#');
                byte B(int i) => System.Convert.ToByte(s.Substring(i, 2), 16);
                return new Color32(B(0), B(2), B(4), s.Length >= 8 ? B(6) : (byte)255);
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

        public Object asset => allAssets.Length > 0 ? allAssets[0] : null;

        internal void Complete()
        {
            m_Assets ??= m_Load();
            Finish();
        }
    }
}
