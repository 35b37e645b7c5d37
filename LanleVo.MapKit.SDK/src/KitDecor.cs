using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// A decoration piece: one of the game's own environment pieces, placed where this
    /// object stands, its base on this marker.
    /// </summary>
    public class KitDecor : MonoBehaviour
    {
        /// <summary>
        /// Metres of width; the piece's base is placed on the marker, so the marker should sit at
        /// ground height.
        /// </summary>
        [Tooltip("Width of the piece, in metres. Its base sits on this marker.")]
        public float size = 40f;

        /// <summary>
        /// A substring match on the piece name; an empty string accepts any piece.
        /// </summary>
        [Tooltip("Only use environment pieces whose name contains this (e.g. Mountain, City). " +
                 "Empty = any.")]
        public string prefer = "";
    }
}
