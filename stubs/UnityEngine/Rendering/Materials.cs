// Stand-in for UnityEngine's Shader and Material: named shaders with their property names,
// global shader values, and materials holding colours and textures by name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new();
        static readonly Dictionary<string, int> s_Ids = new();
        // Held only: nothing here reads global values back.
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

        [NonSerialized] string[] m_Properties = Array.Empty<string>();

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
            if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count;
            return id;
        }

        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_GlobalVectors[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => s_GlobalFloats[nameID] = value;
    }

    public class Material : Object
    {
        Dictionary<string, Color> m_Colors = new();
        Dictionary<string, Texture> m_Textures = new();

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            m_Colors = new(source.m_Colors);
            m_Textures = new(source.m_Textures);
            name = source.name;
        }

        public Shader shader { get; set; }

        // A property exists when the shader declares it or it was set on this material.
        public bool HasProperty(string name) =>
            (shader && shader.Declares(name)) || m_Colors.ContainsKey(name) || m_Textures.ContainsKey(name);

        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out var c) ? c : HasProperty(name) ? Color.white : default;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
    }
}
