// Stand-in for what BepInEx 6's HarmonyX does that Lib.Harmony does not: Harmony.UnpatchSelf, and its rule that a class with no
// Harmony attribute is no patch class (CreateClassProcessor(type).Patch() skips it, where Lib.Harmony takes its Prefix for a patch with no target).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        // In force from the chainloader's start, before any plug-in patches.
        internal static void SkipUnmarkedClasses() => new Harmony("BepInEx.HarmonyX")
            .Patch(AccessTools.Method(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch)), prefix: new HarmonyMethod(typeof(HarmonyXExtensions), nameof(SkipUnmarked)));

        static bool SkipUnmarked(Type ___containerType, ref List<MethodInfo> __result)
        {
            if (___containerType.IsDefined(typeof(HarmonyAttribute), true)) return true;
            __result = new List<MethodInfo>();
            return false;
        }
    }
}
