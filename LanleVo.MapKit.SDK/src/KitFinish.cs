using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// The start/finish line: where a car ends its lap.
    /// </summary>
    public class KitFinish : MonoBehaviour
    {
    }
}
