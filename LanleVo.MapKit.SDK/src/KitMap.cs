/*
 * Holds one map's settings as plain serialized fields with no behaviour of its own;
 * DisallowMultipleComponent lets a GameObject carry only one copy, so each root object has a
 * single set of these values.
 */
using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// Root object of a kit map.
    /// </summary>
    [DisallowMultipleComponent]
    public class KitMap : MonoBehaviour
    {
        public string mapName = "My Map";
        public string author = "";

        /// <summary>
        /// Range only limits the Inspector slider to 1-5; a value set from script is not clamped by
        /// it.
        /// </summary>
        [Range(1, 5)]
        public int difficulty = 1;

        [Tooltip("Stock level whose scenery, lighting and music this map uses. Empty = the first stock level.")]
        public string hostLevel = "";

        /// <summary>
        /// Worked example: with 30, the sea sits 30 m below the lowest road, so a car is killed
        /// once it is 33.5 m below that road.
        /// </summary>
        [Tooltip("How far below the lowest road the sea (the level's fog plane) sits, in metres; the game kills cars 3.5 m under it. " +
                 "0 = the host level's own depth. Before MapKitLoader 1.3.0 a value smaller than the host's own depth (about 6.5 m on Snake) was raised to it.")]
        public float deathDepth = 30f;

        public bool isReversible;

        [Tooltip("Seasons: each player's sky, fog, lighting, scenery, weather and ambiance " +
                 "follow the surface of the road under their own car (Dirt = spring, Sand = " +
                 "summer, Mud = autumn, Ice = winter, Magma). Asphalt keeps the current look. " +
                 "Needs MapKitLoader 1.1.0+ (older loaders ignore it).")]
        public bool seasonalBiomes;
    }
}
