using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// A boost pad: when a car enters its box, it gets a speed boost along its forward.
    /// </summary>
    public class KitBoostPad : MonoBehaviour
    {
        [Tooltip("Speed added along the car's forward when it enters.")]
        public float boostSpeed = 20f;

        /// <summary>
        /// With this off the boost is added on top of any speed, so a car already at 30 m/s leaves
        /// at 50 with the default 20.
        /// </summary>
        [Tooltip("Off: boostSpeed is always added. On: the game's own behaviour - cars slower than " +
                 "boostSpeed get boostSpeed added, and continuousAcceleration pushes while inside.")]
        public bool capAtBoostSpeed;

        /// <summary>
        /// Ignored unless capAtBoostSpeed is on; 0 means no push while inside.
        /// </summary>
        [Tooltip("Push along this object's forward while a car is inside (only with capAtBoostSpeed).")]
        public float continuousAcceleration;
    }
}
