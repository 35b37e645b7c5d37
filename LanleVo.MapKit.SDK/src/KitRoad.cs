using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// What kind of thing this GameObject is.
    /// </summary>
    public enum KitRoadKind
    {
        /// <summary>Road tile that cars drive on.</summary>
        Road,
        /// <summary>Border along the road edge.</summary>
        Border,
        /// <summary>Decoration, painted concrete unless <see cref="KitRoad.paint"/> is set.</summary>
        Concrete,
        /// <summary>Decoration, painted dark asphalt unless <see cref="KitRoad.paint"/> is set.</summary>
        Dark,
    }

    /// <summary>
    /// Tags a mesh piece so the exporter treats it as track.
    /// </summary>
    [DisallowMultipleComponent]
    public class KitRoad : MonoBehaviour
    {
        /// <summary>
        /// Concrete and Dark are decoration; surface, season and look apply to road tiles only.
        /// </summary>
        public KitRoadKind kind;

        /// <summary>
        /// Networked surface swaps look tiles up by this id, so duplicating a tile with its id
        /// copied makes two tiles share one id.
        /// </summary>
        [Tooltip("Stable unique id; surface swaps are networked by it. Filled in by the kit.")]
        public string tileGuid = "";

        /// <summary>
        /// Matched against game surface names; an unknown or empty name gives the host level's road
        /// surface.
        /// </summary>
        [Tooltip("Road tiles: game surface to use (e.g. \"Asphalt\", \"Mud\", \"Ice\"; matched by name). " +
                 "Empty = the host level's road surface.")]
        public string surface = "";

        /// <summary>
        /// Used only for Concrete and Dark; empty keeps the default concrete or dark asphalt.
        /// </summary>
        [Tooltip("Decoration (Concrete / Dark): paint it with a game material by name instead, " +
                 "e.g. \"ToonGreen\", \"ToonWhite\", \"ToonWood\", \"ToonBeige\" (the game's toon " +
                 "props). Needs MapKitLoader 1.1.0+; older loaders paint it concrete / dark asphalt.")]
        public string paint = "";

        /// <summary>
        /// Alpha 0, the default, leaves the material's colour unchanged; used only with paint.
        /// </summary>
        [Tooltip("With paint: colour applied to the material (_BaseColor). Alpha 0 = the material's own colour.")]
        public Color tint = new Color(1f, 1f, 1f, 0f);

        /// <summary>
        /// Fixes the season to the tile, so a tile keeps its season's look even after a surface
        /// card repaints it.
        /// </summary>
        [Tooltip("Road tiles of a seasonal map (KitMap.seasonalBiomes): the season this tile " +
                 "belongs to, as the surface whose look it shows " +
                 "(\"Dirt\", \"Sand\", \"Mud\", \"Ice\", \"Magma\"). The look switches when a car reaches a " +
                 "tile of another season, whatever its surface is now (surface cards repaint " +
                 "tiles). Empty = the look follows the surface under the car. MapKitLoader " +
                 "1.1.0+.")]
        public string season = "";

        /// <summary>
        /// Changes only the look; grip still follows surface.
        /// </summary>
        [Tooltip("Road tiles: the surface this tile looks like, when it differs from how it drives " +
                 "(black ice: surface \"Ice\", look \"Asphalt\"). Empty = it looks like its surface. " +
                 "MapKitLoader 1.3.0+.")]
        public string look = "";
    }
}
