using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// The end-of-race podium.
    /// </summary>
    public class KitPodium : MonoBehaviour
    {
    }
}
