using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// A hazard on the track.
    /// </summary>
    public class KitHazard : MonoBehaviour
    {
    }
}
