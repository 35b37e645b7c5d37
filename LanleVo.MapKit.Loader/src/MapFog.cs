/*
 * Works out the map's fog distances once the game swaps in a level's environment biome, scaling
 * the biome's fog to the size of the track, and writes them to the render settings. The Harmony
 * postfix triggers the calculation, and MapFogKeeper writes the result again every frame, blended
 * toward the zone values that FogZones sets.
 */
using HarmonyLib;
using Game.Levels;
using UnityEngine;

namespace LanleVo.MapKit.Loader
{
    [HarmonyPatch(typeof(LevelDefinition), "SwapEnvironment", typeof(World.LevelEnvironmentBiome), typeof(GameObject))]
    internal static class FogPatch
    {
        /// <summary>
        /// Runs after the game's SwapEnvironment, with the biome it switched to.
        /// </summary>
        static void Postfix(World.LevelEnvironmentBiome target)
        {
            MapFog.FromBiome(target);
        }
    }

    internal static class MapFog
    {
        const float MaxFogEnd = 1200f;

        public static float Start;
        public static float End;
        public static bool Active;

        // State of the fog zone currently containing the player's car, blended towards the biome's fog (weight 0).
        public static float ZoneStart;
        public static float ZoneEnd;
        public static float ZoneWeight;

        public static void FromBiome(World.LevelEnvironmentBiome biome)
        {
            // Without a built map or a biome the override is off, and Apply leaves the game's own
            // fog alone.
            if (MapBuilder.BuiltFor == null || biome == null)
            {
                Active = false;
                return;
            }

            // The end distance grows with the track: a 1000 m track gives 600 m, raised to the
            // biome's own end if that is larger and held to at most 1200 m.
            var end = Mathf.Clamp(MapBuilder.TrackExtent * 0.6f, biome.fogEndDistance, MaxFogEnd);
            // The start keeps the biome's start-to-end ratio, or 0.65 when the biome has no end
            // distance.
            var ratio = biome.fogEndDistance > 0f ? biome.fogStartDistance / biome.fogEndDistance : 0.65f;
            End = end;
            Start = end * ratio;
            Active = true;
            Apply();
            LoaderPlugin.Log.LogInfo($"Fog for '{biome.name}': biome {biome.fogStartDistance:0}-{biome.fogEndDistance:0} m, map {Start:0}-{End:0} m (track {MapBuilder.TrackExtent:0} m wide).");
        }

        public static void Apply()
        {
            if (!Active || MapBuilder.BuiltFor == null)
            {
                return;
            }

            // At weight 0.5, a start of 400 and a zone start of 50 give 225.
            RenderSettings.fogStartDistance = ZoneWeight > 0f ? Mathf.Lerp(Start, ZoneStart, ZoneWeight) : Start;
            RenderSettings.fogEndDistance = ZoneWeight > 0f ? Mathf.Lerp(End, ZoneEnd, ZoneWeight) : End;
        }
    }

    internal sealed class MapFogKeeper : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update, so the zone weight FogZones writes this frame is
        /// applied in the same frame and overrides other fog changes made during Update.
        /// </summary>
        void LateUpdate()
        {
            MapFog.Apply();
        }
    }
}
