using System.Collections.Generic;
using UnityEngine;
using World;

namespace LanleVo.MapKit.Loader
{
    // A paint is one of the game's own materials that a creator names; copies
    // are cached by name and tint so a map full of one paint is one material,
    // not thousands.
    internal static class Paints
    {
        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();
        private static readonly HashSet<string> Missing = new HashSet<string>();

        // tint: alpha 0 keeps the game's palette; otherwise colored shades.
        public static Material Get(string name, Color tint)
        {
            // Tint enters the key only as RGB, e.g. "Stone#FF8000"; alpha just switches tinting
            // on, and untinted uses the bare name.
            var key = tint.a > 0f ? name + "#" + ColorUtility.ToHtmlStringRGB(tint) : name;
            // A cached copy destroyed by a scene unload compares null and is rebuilt.
            if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;
            var source = Find(name);
            if (source == null)
            {
                // Warns once per name; null tells the caller to fall back to concrete.
                if (Missing.Add(name)) LoaderPlugin.Log.LogWarning("Paint '" + name + "' not found among the game's materials; using concrete.");
                return null;
            }
            // A copy of the source keeps its textures and settings.
            var mat = Object.Instantiate(source);
            mat.name = "MapKitPaint_" + key;
            if (tint.a > 0f)
            {
                var c = new Color(tint.r, tint.g, tint.b, 1f);
                mat.SetColor("_Color", c);
                // The ramp gets a darker tone, blue dimmed less: 0.55 for red and green, 0.6 for
                // blue.
                mat.SetColor("_RampTint", new Color(tint.r * 0.55f, tint.g * 0.55f, tint.b * 0.6f, 1f));
            }
            Cache[key] = mat;
            return mat;
        }

        // The surface manager's swappable materials first, then any loaded material.
        private static Material Find(string name)
        {
            var sm = SurfaceManager.instance;
            if (sm != null && sm.swappableMaterials != null)
                foreach (var m in sm.swappableMaterials)
                    if (m != null && m.name == name) return m;
            // Searches every loaded material, including ones in no scene; slow, so results are
            // cached by Get.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == name) return m;
            return null;
        }
    }
}
