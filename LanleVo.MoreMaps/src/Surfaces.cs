using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanleVo.MoreMaps;

// The surfaces the game knows: World.SurfaceManager.instance.surfaces. Unknown names warn once and come
// back null.
internal static class Surfaces
{
    // Reverse comes from another mod; Ice stands in when it is not installed.
    static readonly Dictionary<string, string> Fallbacks = new(StringComparer.OrdinalIgnoreCase) { ["Reverse"] = "Ice" };
    static readonly HashSet<string> Warned = [];

    internal static World.Surface Find(string name)
    {
        var surface = Lookup(name);
        if (surface) return surface;
        // A fallback counts only when its own surface exists; otherwise this goes on to the error.
        if (Fallbacks.TryGetValue(name, out var fallback) && Lookup(fallback) is { } standIn && standIn)
        {
            // Warned holds one entry per name, so each missing name logs a single time whichever
            // branch it took.
            if (Warned.Add(name)) Plugin.Log.LogWarning($"Surfaces: no '{name}' surface (is its mod installed?); using {fallback} instead. Other players may see the real one.");
            return standIn;
        }
        if (Warned.Add(name)) Plugin.Log.LogError($"Surfaces: unknown surface '{name}'. Known: {string.Join(", ", All().Select(s => s.name))}");
        return null;
    }

    static World.Surface Lookup(string name) => All().FirstOrDefault(s => Matches(s.name, name));

    // A name fits the surface of that name, with a "Surface" suffix, or with the "CustomContent_" prefix.
    internal static bool Matches(string surfaceName, string name) =>
        string.Equals(surfaceName, name, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(surfaceName, name + "Surface", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(surfaceName, "CustomContent_" + name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Before the manager exists this is empty, so every lookup fails and Find returns null.
    /// </summary>
    static IEnumerable<World.Surface> All() =>
        World.SurfaceManager.instance && World.SurfaceManager.instance.surfaces != null
            ? World.SurfaceManager.instance.surfaces.Where(s => s)
            : Enumerable.Empty<World.Surface>();
}
