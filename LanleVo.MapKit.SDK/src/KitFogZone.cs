using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// A fog zone: while a car is inside its box, that car sees thick fog over
    /// fogStart-fogEnd metres. Outside the box the fog closes in over blend metres.
    /// </summary>
    public class KitFogZone : MonoBehaviour
    {
        /// <summary>
        /// Inside the box fog runs from fogStart to fogEnd, so fogStart should stay below fogEnd;
        /// defaults give 41 m of thickening.
        /// </summary>
        [Tooltip("Inside: distance where the fog starts (m).")]
        public float fogStart = 4f;

        [Tooltip("Inside: distance where nothing is visible any more (m).")]
        public float fogEnd = 45f;

        /// <summary>
        /// Beyond the box plus blend metres the fog has no effect on that car.
        /// </summary>
        [Tooltip("Metres outside the box over which the fog closes in.")]
        public float blend = 30f;
    }
}
