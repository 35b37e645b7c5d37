using UnityEngine;

namespace LanleVo.MoreMaps
{
    /// <summary>
    /// Where a piece's road starts and ends: A and B, each with the direction it leaves in.
    /// </summary>
    internal sealed class PieceShape
    {
        /// <summary>
        /// AOut and BOut are the directions the road leaves A and B in.
        /// </summary>
        public Vector3 A, AOut, B, BOut;
    }

    /// <summary>A street piece copied from a donor: its parts, its ends and its surfaces.</summary>
    internal sealed class Segment
    {
        public string Donor;
        public (string code, Vector3 at, float yaw)[] Parts;
        public Vector3 A, AOut, B, BOut;
        /// <summary>
        /// Defaults used when the donor gives no surfaces.
        /// </summary>
        public string Road = "Asphalt", Walls = "Concrete";

        /// <summary>The line a bent piece follows between A and B, if it has one.</summary>
        public Vector3[] Path;
    }

    /// <summary>A fork's three streets.</summary>
    internal sealed class ForkShape
    {
        /// <summary>
        /// The three points where the fork's streets meet the junction.
        /// </summary>
        public Vector3 Stem, Left, Right;
    }
}
