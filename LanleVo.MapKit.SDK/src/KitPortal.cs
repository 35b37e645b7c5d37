using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// A portal: drive into its box and the car moves to the exit, coming out along the
    /// exit's forward.
    /// </summary>
    public class KitPortal : MonoBehaviour
    {
        /// <summary>
        /// The exit's rotation matters: forward sets the travel direction and up the car's up, so a
        /// tilted exit tilts the car.
        /// </summary>
        [Tooltip("Where cars come out: position on the road, forward = direction of travel, up = the road's up.")]
        public Transform exit;

        /// <summary>
        /// 0 keeps the car's own speed, still raised to minSpeed when slower.
        /// </summary>
        [Tooltip("Speed along exit's forward when coming out (m/s); 0 = the speed the car had.")]
        public float exitSpeed;

        /// <summary>
        /// Example: a car entering at 5 m/s leaves at 15 with the default.
        /// </summary>
        [Tooltip("Slowest a car comes out (m/s), so a car crawling in still clears the exit.")]
        public float minSpeed = 15f;
    }
}
