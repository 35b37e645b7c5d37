/*
 * Grows a level's list of forbidden obstacle zones by cloning its first zone and reshaping the
 * clone to cover a given box, which keeps obstacles out of that area. Add returns false and
 * changes nothing when the level has no zone to copy.
 */
using UnityEngine;
using Obstacles;

namespace LanleVo.MapKit.Loader
{
    internal static class NoTrapZones
    {
        // Another zone where obstacles may not be placed: box b in frame's space,
        // cloned from the level's first zone.
        public static bool Add(ObstacleLevelDefinition obstacles, Bounds b, string name, Transform frame = null)
        {
            // An existing zone is needed as the template for the clone's components and parent.
            if (obstacles == null || obstacles.forbiddenObstacleZones == null || obstacles.forbiddenObstacleZones.Length == 0) return false;
            var src = obstacles.forbiddenObstacleZones[0];
            if (src == null) return false;
            var go = Object.Instantiate(src.gameObject, src.transform.parent);
            go.name = name;
            go.transform.rotation = frame != null ? frame.rotation : Quaternion.identity;
            var col = go.GetComponent<BoxCollider>();
            var lossy = go.transform.lossyScale;
            // This is the collider's current world size. Scaling by target over current makes the
            // world size match b.size. For example, with a collider size of 1, a lossy scale of 2,
            // a local scale of 2 and b.size.x of 6, the local x becomes 2·6/2 = 6. The 0.01 floor
            // avoids dividing by zero.
            var size = new Vector3(col.size.x * lossy.x, col.size.y * lossy.y, col.size.z * lossy.z);
            var localScale = go.transform.localScale;
            go.transform.localScale = new Vector3(
                localScale.x * b.size.x / Mathf.Max(0.01f, Mathf.Abs(size.x)),
                localScale.y * b.size.y / Mathf.Max(0.01f, Mathf.Abs(size.y)),
                localScale.z * b.size.z / Mathf.Max(0.01f, Mathf.Abs(size.z)));
            var world = frame != null ? frame.TransformPoint(b.center) : b.center;
            // Rotation and scale are set first, so this shift places the collider's centre, not
            // the object's pivot, on the box centre.
            go.transform.position += world - go.transform.TransformPoint(col.center);
            // The array is replaced by a new one that ends with the clone's collider.
            var zones = new System.Collections.Generic.List<BoxCollider>(obstacles.forbiddenObstacleZones) { col };
            obstacles.forbiddenObstacleZones = zones.ToArray();
            return true;
        }
    }
}
