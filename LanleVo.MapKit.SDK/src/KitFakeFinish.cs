using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// A fake finish line.
    /// </summary>
    public class KitFakeFinish : MonoBehaviour
    {
    }
}
