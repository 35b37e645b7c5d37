// Stand-in for the HarmonyX member BepInEx 6 ships that Lib.Harmony lacks: Harmony.UnpatchSelf.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
