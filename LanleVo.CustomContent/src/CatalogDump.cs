/*
 * Writes a diagnostic report of the obstacle catalog to the plugin log. It logs a count line, one
 * descriptive line per allowed card, the materials and shader properties of map cards, and then
 * the settings of bounce, acceleration, slow-down and kill zones found in each prefab. Log is the
 * entry point and calls the helpers in that order. Nothing is kept between calls, so a second call
 * repeats the whole report. Describe logs null entries and cards without a prefab as such, and the
 * material and zone passes skip them.
 */
using System.Linq;
using BepInEx.Logging;
using Obstacles;
using UnityEngine;

namespace LanleVo.CustomContent
{
    /// <summary>
    /// Load-time check: logs every card the game reports and what its
    /// prefab looks like.
    /// </summary>
    internal static class CatalogDump
    {
        internal static void Log(ObstacleManager manager)
        {
            var catalog = manager.allowedObstacleDescriptions;
            // A missing hidden list is reported as 0 rather than failing.
            int hidden = manager.hiddenObstacleDescriptions?.Length ?? 0;

            Plugin.Log.LogInfo($"Catalog: {catalog.Length} cards, {hidden} hidden");

            for (int i = 0; i < catalog.Length; i++)
                Plugin.Log.LogInfo($"Catalog[{i}] {Describe(catalog[i])}");

            LogMaterials(catalog);
            LogZones(catalog);
        }

        private static void LogZones(ObstacleDescription[] catalog)
        {
            // The Unity bool check drops null or destroyed descriptions as well as those without a
            // prefab.
            foreach (var d in catalog.Where(d => d && d.prefab))
            {
                var root = d.prefab.gameObject;
                // Passing true includes inactive children, so zones on disabled parts are listed
                // too, one line per zone component.
                foreach (var z in root.GetComponentsInChildren<BounceZone>(true))
                    Plugin.Log.LogInfo($"Zone: {d.name} Bounce factor={z.bounceFactor} collisionNormal={z.useCollisionNormal} customNormal={z.useCustomNormal}:{z.customNormal} customVelocity={z.useCustomVelocity}:{z.customBounceVelocity} counterNegative={z.counterNegativeVelocity}");
                foreach (var z in root.GetComponentsInChildren<AccelerationZone>(true))
                    Plugin.Log.LogInfo($"Zone: {d.name} Accel acceleration={z.acceleration} setVelocity={z.setVelocityOnEnter}:{z.velocityOnEnter}");
                foreach (var z in root.GetComponentsInChildren<SlowDownZone>(true))
                    Plugin.Log.LogInfo($"Zone: {d.name} Slow factor={z.slowDownFactor} stop={z.stopCompletelyOnEnter}");
                foreach (var z in root.GetComponentsInChildren<KillZone>(true))
                    Plugin.Log.LogInfo($"Zone: {d.name} Kill aligned={z.alignedVelocityToKill} axis={z.alignedVelocityNormalType}");
            }
        }

        // Size of all meshes in the prefab's own space: every mesh bounds
        // corner is taken through its transform into the root's space.
        // Prefabs without a mesh return "none".
        private static string MeshSize(GameObject root)
        {
            // This flag means "a point has been taken". The first corner seeds the bounds, so the
            // default empty Bounds at the origin never gets merged in.
            bool first = false;
            Bounds bounds = default;

            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh) continue;

                var b = filter.sharedMesh.bounds;
                // Bits of i pick min or max per axis: i=0 is (min,min,min), i=5 (binary 101) is
                // (max,min,max), i=7 is all max.
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(
                        i % 2 == 0 ? b.min.x : b.max.x,
                        i / 2 % 2 == 0 ? b.min.y : b.max.y,
                        i / 4 == 0 ? b.min.z : b.max.z);
                    // Going out to world space and back into the root's space cancels the root's
                    // own position, rotation and scale, while child transforms still apply.
                    var point = root.transform.InverseTransformPoint(
                        filter.transform.TransformPoint(corner));

                    if (!first) { bounds = new Bounds(point, Vector3.zero); first = true; }
                    else bounds.Encapsulate(point);
                }
            }

            // One decimal per axis, for example "(3.0x3.0x3.0 minY=0.0)".
            return first
                ? $"({bounds.size.x:0.0}x{bounds.size.y:0.0}x{bounds.size.z:0.0} minY={bounds.min.y:0.0})"
                : "none";
        }

        // Logs the materials of the first 30 map cards, and the property
        // names of each shader the first time it is seen.
        private static void LogMaterials(ObstacleDescription[] catalog)
        {
            var seen = new System.Collections.Generic.HashSet<string>();

            // The limit of 30 is counted after the filter, so non-map cards and cards without a
            // prefab don't use it up.
            foreach (var d in catalog.Where(d => d && d.prefab && d.type == ObstacleType.Map).Take(30))
                foreach (var r in d.prefab.GetComponentsInChildren<MeshRenderer>(true))
                    foreach (var m in r.sharedMaterials)
                    {
                        if (!m || !m.shader) continue;
                        var shader = m.shader;
                        Plugin.Log.LogInfo($"Material: {d.name}/{r.name} {m.name} shader={shader.name}");

                        // HashSet.Add returns false for a name already seen, so each shader's
                        // property list appears once per report, while the material line above
                        // appears every time.
                        if (!seen.Add(shader.name)) continue;
                        var props = new System.Collections.Generic.List<string>();
                        for (int i = 0; i < shader.GetPropertyCount(); i++)
                            props.Add(shader.GetPropertyName(i));
                        Plugin.Log.LogInfo($"Shader: {shader.name} props=[{string.Join(",", props)}]");
                    }
        }

        private static string Describe(ObstacleDescription d)
        {
            // The Unity bool check also catches destroyed objects.
            if (!d) return "null";

            var text =
                $"{d.name} type={d.type} body={d.bodyBodyType} move={d.movementType} rot={d.rotationType} " +
                $"rarity={d.rarity} maxQty={d.maxQuantity} affixes={d.allowedAffixes?.Length ?? 0} " +
                $"thumb={(d.thumbnail ? $"{d.thumbnail.width}x{d.thumbnail.height}" : "none")} fullArt={d.isFullArt}";

            if (!d.prefab) return text + " prefab=null";

            var root = d.prefab.gameObject;
            var colliders = root.GetComponentsInChildren<Collider>(true);
            // Reported below as solid+trigger: 5 colliders with 2 triggers give
            // "colliders=3+2trig".
            int triggers = colliders.Count(c => c.isTrigger);
            string layers = string.Join(",", colliders
                .Select(c => LayerMask.LayerToName(c.gameObject.layer)).Distinct());
            int renderers = root.GetComponentsInChildren<MeshRenderer>(true).Length;

            string networked = string.Join(",", root.GetComponentsInChildren<Unity.Netcode.NetworkBehaviour>(true)
                .Where(n => n != d.prefab)
                .Select(n => n.transform == root.transform
                    ? n.GetType().Name
                    : $"{n.GetType().Name}@{n.name}"));

            string scripts = string.Join(",", root.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(m => m && m != d.prefab && m.GetType().Namespace == "Obstacles")
                .GroupBy(m => m.GetType().Name)
                .Select(g => g.Count() > 1 ? $"{g.Key}x{g.Count()}" : g.Key));

            // The size field comes from MeshSize, so a prefab without meshes shows size=none.
            return text + $" prefab={d.prefab.name} class={d.prefab.GetType().Name} " +
                $"scale={d.prefab.transform.localScale} size={MeshSize(root)} " +
                $"colliders={colliders.Length - triggers}+{triggers}trig layers=[{layers}] renderers={renderers} " +
                $"net=[{networked}] parts=[{scripts}]";
        }
    }
}
