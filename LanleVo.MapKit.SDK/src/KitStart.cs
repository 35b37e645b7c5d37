using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// The start region.
    /// </summary>
    public class KitStart : MonoBehaviour
    {
    }
}
