// Stand-in for UnityEngine's Shader and Material: named shaders with their property names,
// global shader values, and materials holding colours, floats, vectors and textures by name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new();
        static readonly Dictionary<string, int> s_Ids = new();
        static readonly List<string> s_IdNames = new();
        static readonly Dictionary<int, Vector4> s_GlobalVectors = new();
        static readonly Dictionary<int, float> s_GlobalFloats = new();

        // The pipeline shaders the parts name, with the properties those shaders declare.
        static readonly Dictionary<string, string[]> s_BuiltIn = new()
        {
            ["Universal Render Pipeline/Lit"] = new[]
            {
                "_BaseMap", "_BaseColor", "_Cutoff", "_Smoothness", "_Metallic", "_MetallicGlossMap", "_SpecColor",
                "_BumpScale", "_BumpMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap",
                "_Surface", "_Blend", "_Cull", "_AlphaClip", "_SrcBlend", "_DstBlend", "_ZWrite", "_ReceiveShadows",
                "_QueueOffset", "_MainTex", "_Color", "_GlossMapScale", "_Glossiness"
            },
        };

        [NonSerialized] internal string[] m_Properties = Array.Empty<string>();

        Shader() { }

        // Unity returns null for a shader that is not in the build.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_Shaders.TryGetValue(name, out var s) && s) return s;
            return s_BuiltIn.TryGetValue(name, out var props) ? Register(name, props) : null;
        }

        // Stand-in only: makes a shader with these property names that Find then returns (for the
        // game's own shaders).
        public static Shader Register(string name, params string[] propertyNames)
        {
            var s = new Shader { m_Properties = (string[])propertyNames.Clone(), hideFlags = HideFlags.DontUnloadUnusedAsset };
            s.name = name;
            s_Shaders[name] = s;
            return s;
        }

        public int GetPropertyCount() => m_Properties.Length;
        public string GetPropertyName(int propertyIndex) => m_Properties[propertyIndex];
        internal bool Declares(string property) => Array.IndexOf(m_Properties, property) >= 0;

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (!s_Ids.TryGetValue(name, out int id))
            {
                s_Ids[name] = id = s_IdNames.Count;
                s_IdNames.Add(name);
            }
            return id;
        }

        internal static string IDToName(int id) => id >= 0 && id < s_IdNames.Count ? s_IdNames[id] : null;

        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_GlobalVectors[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => s_GlobalFloats[nameID] = value;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => s_GlobalVectors.TryGetValue(nameID, out var v) ? v : default;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => s_GlobalFloats.TryGetValue(nameID, out var f) ? f : 0f;
    }

    public class Material : Object
    {
        Shader m_Shader;
        // Colours are kept as vectors, as Unity does.
        Dictionary<string, Vector4> m_Vectors = new();
        Dictionary<string, float> m_Floats = new();
        Dictionary<string, Texture> m_Textures = new();

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader));
            m_Shader = shader;
        }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            m_Vectors = new(source.m_Vectors);
            m_Floats = new(source.m_Floats);
            m_Textures = new(source.m_Textures);
            name = source.name;
        }

        Material() { }

        public Shader shader { get => m_Shader; set => m_Shader = value; }

        // The main colour and texture: URP's _BaseColor/_BaseMap when the shader has them, else _Color/_MainTex.
        string MainColor => m_Shader && m_Shader.Declares("_BaseColor") ? "_BaseColor" : "_Color";
        string MainTex => m_Shader && m_Shader.Declares("_BaseMap") ? "_BaseMap" : "_MainTex";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }

        // A property exists when the shader declares it or it was set on this material.
        public bool HasProperty(string name) =>
            (m_Shader && m_Shader.Declares(name)) || m_Vectors.ContainsKey(name) || m_Floats.ContainsKey(name) || m_Textures.ContainsKey(name);
        public bool HasProperty(int nameID) => Shader.IDToName(nameID) is { } n && HasProperty(n);

        public void SetColor(string name, Color value) => m_Vectors[name] = value;
        public Color GetColor(string name) =>
            m_Vectors.TryGetValue(name, out var v) ? (Color)v : HasProperty(name) ? Color.white : default;
        public void SetVector(string name, Vector4 value) => m_Vectors[name] = value;
        public Vector4 GetVector(string name) => m_Vectors.TryGetValue(name, out var v) ? v : default;
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out var t) ? t : null;
    }
}
