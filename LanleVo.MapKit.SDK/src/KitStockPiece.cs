/*
 * Picks one stock track part by its level and piece name, and stores overrides for its road and
 * border surfaces, its season and the parts to leave out. It only holds strings and does no work
 * of its own.
 */
using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// A stock track part, taken from one of the game's stock levels.
    /// </summary>
    [AddComponentMenu("Slip & Skid/Kit Stock Piece")]
    public class KitStockPiece : MonoBehaviour
    {
        [Tooltip("Stock level to take the piece from (e.g. 'Danibugne'); empty = the host level. " +
                 "Each other level is loaded once per session, behind the loading screen.")]
        public string fromLevel = "";

        [Tooltip("Stock piece name, e.g. R018B101 (a 20 m quarter turn with both borders).")]
        public string piece = "";

        [Tooltip("Surface of the road part (Asphalt, Concrete, Dirt, Sand, Mud, Ice, Magma); empty = as the piece comes.")]
        public string surface = "";

        [Tooltip("Surface of its border parts; empty = as the piece comes.")]
        public string borderSurface = "";

        [Tooltip("Seasonal maps: the season this piece's road shows (like KitRoad.season).")]
        public string season = "";

        [Tooltip("Comma-separated parts to leave out (e.g. Border001B101I001), like the bare copies some stock tracks use.")]
        public string withoutParts = "";

        /// <summary>
        /// HideInInspector keeps this field out of the Inspector, but because it is public it is
        /// still serialized.
        /// </summary>
        [HideInInspector]
        public string tileGuid = "";
    }
}
