using System.Collections.Generic;
using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// Grid start positions: karts stand on these points, used in order. When no points
    /// are listed, this object's children are used.
    /// </summary>
    public class KitSpawns : MonoBehaviour
    {
        public List<Transform> points = new List<Transform>();

        public List<Transform> Resolve()
        {
            // When points has entries the list itself is returned, not a copy, so a caller
            // changing the result changes the serialized field; null or empty falls through to the
            // children.
            if (points != null && points.Count > 0)
                return points;

            // Only direct children, in hierarchy order; grandchildren are not included, and a
            // marker with no children yields an empty list rather than null.
            List<Transform> children = new List<Transform>();
            foreach (Transform t in transform)
                children.Add(t);
            return children;
        }
    }
}
