using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// A force zone: while a car is inside its box, it is pushed along this object's
    /// forward, all the time or in gusts.
    /// </summary>
    public class KitForceZone : MonoBehaviour
    {
        /// <summary>
        /// Compare with the game's gravity of 40: the default 25 pointed up cannot lift a car
        /// against it alone.
        /// </summary>
        [Tooltip("Push while a car is inside, m/s² along forward (the game's gravity is 40).")]
        public float acceleration = 25f;

        /// <summary>
        /// Only raises slower cars to this speed, never slows faster ones; 0 turns the launch off.
        /// </summary>
        [Tooltip("On entering, cars slower than this along forward are set to it (m/s); 0 = none. " +
                 "Geysers: 25-35.")]
        public float launchSpeed;

        /// <summary>
        /// With 0, gustOn and phase are unused and the zone always blows.
        /// </summary>
        [Tooltip("Seconds of a gust cycle; 0 = blows all the time.")]
        public float gustPeriod;

        /// <summary>
        /// Example: gustPeriod 4 and gustOn 0.5 blow for 2 s of every 4 s.
        /// </summary>
        [Tooltip("Share of the gust cycle it blows (0 to 1).")]
        public float gustOn = 0.5f;

        [Tooltip("Offset in the gust cycle (0 to 1), to stagger zones.")]
        public float phase;

        [Tooltip("Shown only while it blows (flags, dust, a geyser's plume); optional.")]
        public GameObject showWhenOn;
    }
}
