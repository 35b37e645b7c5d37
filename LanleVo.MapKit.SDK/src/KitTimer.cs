using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// Timed decoration: on a cycle of <see cref="KitTimer.period"/> seconds it is "on"
    /// over its first <see cref="KitTimer.onShare"/>, shifted by <see cref="KitTimer.phase"/>;
    /// the GameObjects listed by showWhenOn are shown while it's on (showWhenOff while
    /// it's off).
    /// </summary>
    public class KitTimer : MonoBehaviour
    {
        [Tooltip("Seconds of a whole cycle.")]
        public float period = 10f;

        /// <summary>
        /// The on share comes first in each cycle: period 10 and onShare 0.3 mean on for 3 s, then
        /// off for 7 s.
        /// </summary>
        [Tooltip("Share of the cycle (from its start) when it is 'on' (0 to 1).")]
        public float onShare = 0.5f;

        [Tooltip("Offset in the cycle (0 to 1).")]
        public float phase;

        /// <summary>
        /// Empty arrays by default, so a timer with nothing listed changes nothing.
        /// </summary>
        [Tooltip("Shown while on, hidden while off.")]
        public GameObject[] showWhenOn = new GameObject[0];

        [Tooltip("Shown while off, hidden while on.")]
        public GameObject[] showWhenOff = new GameObject[0];
    }
}
