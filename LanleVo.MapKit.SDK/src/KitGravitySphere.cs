using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// A gravity sphere centred on this object's position, with an inner and an outer radius.
    /// </summary>
    public class KitGravitySphere : MonoBehaviour
    {
        /// <summary>
        /// Radii are measured from this object's position; innerRadius should stay below
        /// outerRadius. Default gravity is negative.
        /// </summary>
        public float innerRadius = 0f;
        public float gravity = -90f;
        public float outerRadius = 20f;
    }
}
