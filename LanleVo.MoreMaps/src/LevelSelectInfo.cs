using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.Levels;
using UnityEngine;
using UnityEngine.Rendering;
using World;
using Object = UnityEngine.Object;

namespace LanleVo.MoreMaps
{
    /// <summary>
    /// What the level-select screen shows for a route: a thumbnail and a 3D preview.
    /// Those come from <c>Level.previewMeshes</c>, which is static mesh data baked at import.
    /// A custom level has none, hence the empty map, the grey card and the missing 3D view —
    /// so build what the import would have baked: a mesh that follows the route,
    /// coloured by surface.
    /// </summary>
    internal static class LevelSelectInfo
    {
        private const float HalfRoad = 4, HalfWidth = 5, Lip = 0.6f, Skirt = 1.5f;
        private static readonly HashSet<Level> Done = new HashSet<Level>();

        internal static void Prepare()
        {
            if (!LevelManager.instance) return;

            // One preview material per surface, borrowed from the vanilla levels; a surface
            // none of them has reuses Concrete's material recoloured.
            var materials = PreviewMaterials();

            foreach (var level in LevelManager.instance.levels)
            {
                var route = CustomLevels.RouteFor(level);
                // Done keeps a level from being filled twice when Prepare runs again; it is marked
                // before Fill, so a level whose Fill failed is not retried.
                if (route == null || Done.Contains(level)) continue;
                Done.Add(level);
                // Guard.Run takes a failing route as its own case, so other levels still get
                // filled.
                Guard.Run("LevelSelect", () => Fill(level, route, materials));
            }
        }

        private static void Fill(Level level, RouteData route, Dictionary<string, Material> materials)
        {
            var plan = RoutePlanner.Plan(route, Vector3.zero, Vector3.forward, out var why);
            if (plan == null) { Plugin.Log.LogError(
                $"LevelSelect: '{route.name}': {why}"); return; }

            // Which surface covers the most of the map is the level's biome theme.
            var covered = new List<string>();
            var tiles = new Dictionary<string, int>();
            foreach (var p in plan.Where(p => !p.IsGap))
            {
                var road = RoadSurface(p, route);
                var border = BorderSurface(p, route);
                tiles[road] = tiles.TryGetValue(road, out var r) ? r + 1 : 1;
                // A border tile counts twice, once for each side of the road, so a piece with
                // Asphalt road and Concrete borders adds 1 to Asphalt and 2 to Concrete.
                tiles[border] = tiles.TryGetValue(border, out var b) ? b + 2 : 2;
                covered.Add(road);
            }

            var mesh = BuildMesh(plan, route, out var submeshSurfaces);

            var go = new GameObject($"MoreMaps preview {route.name}") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            go.SetActive(false);
            var renderer = go.AddComponent<MeshRenderer>();
            // Material order matches submesh order; a surface with no material at all gives a null
            // entry.
            renderer.materials = submeshSurfaces.Select(s => MaterialFor(s, materials)).ToArray();

            level.previewMeshes = new[]
            {
                new Level.LevelPreviewMesh(mesh, renderer, submeshSurfaces.Select(Surfaces.Find).Where(s => s).ToArray())
            };
            level.surfaceTileCount = tiles
                .Select(kv => (surface: Surfaces.Find(kv.Key), tiles: kv.Value))
                .Where(x => x.surface)
                .Select(x => new Level.SurfaceCount(x.surface, x.tiles))
                .ToList();
            // The road surface on the most pieces that is also a vanilla surface becomes the
            // theme; custom surfaces are skipped and, if none is left, biomeSurface stays as it
            // was.
            var theme = covered.GroupBy(s => s).OrderByDescending(g => g.Count())
                .Select(g => Surfaces.Find(g.Key))
                .FirstOrDefault(s => s && IsVanilla(s));
            if (theme) level.biomeSurface = theme;

            // The first picture is the square card next to the name; the second is the thumbnail.
            // Reuse a hand-drawn one if `routes/` has one.
            var artBase = Path.Combine(Plugin.Dir, "routes", Path.GetFileNameWithoutExtension(route.file));
            var card = LoadTexture(artBase + ".preview.png") ?? LevelArt.Card(plan, route.name);
            var thumb = LoadTexture(artBase + ".thumb.png") ?? LevelArt.Thumbnail(plan, route.name);
            level.previewImage = card;
            level.thumbnailImage = thumb;
            if (Plugin.PreviewRoutes.Value)
                foreach (var (img, name) in new[] { (card, "card"), (thumb, "thumb") })
                    if (img.isReadable)
                        File.WriteAllBytes(Path.Combine(Plugin.Dir, $"preview-{route.name}-{name}.png"),
                            Png.Encode(img.GetPixels32(), img.width, img.height, flip: true));

            Plugin.Log.LogInfo($"LevelSelect: '{route.name}': preview mesh {mesh.vertexCount} vertices, size "
                + $"{mesh.bounds.size.ToString("F0")}, " +
                $"surfaces {string.Join(", ", tiles.Select(kv => $"{kv.Key} {kv.Value}"))}, " +
                $"theme {(theme ? theme.name : "-")}, " +
                $"pictures {card.name}/{thumb.name}");
        }

        /// <summary>
        /// Priority: the piece's own surface, then its donor segment's road, then the route
        /// default, then Asphalt.
        /// </summary>
        internal static string RoadSurface(RoutePlanner.Placed p, RouteData route) =>
            p.Data.surface ?? (RoadKit.SegmentFor(p.Data.type) is Segment segment
                ? segment.Road : route.surface ?? "Asphalt");

        /// <summary>
        /// Same order as the road, falling back to Concrete.
        /// </summary>
        internal static string BorderSurface(RoutePlanner.Placed p, RouteData route) =>
            p.Data.borders ?? (RoadKit.SegmentFor(p.Data.type) is Segment segment
                ? segment.Walls : route.borders ?? "Concrete");

        private static bool IsVanilla(Surface s) => !s.name.StartsWith("CustomContent_");

        /// <summary>
        /// Materials keyed by the surface they stand for, taken from the preview meshes of
        /// the levels that ship with the game.
        /// </summary>
        private static Dictionary<string, Material> PreviewMaterials()
        {
            var result = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
            // Only levels that have no route of their own are used, so materials come from shipped
            // levels and not from the meshes built here.
            foreach (var level in LevelManager.instance.levels.Where(l => l && CustomLevels.RouteFor(l) == null))
                foreach (var preview in level.previewMeshes ?? new Level.LevelPreviewMesh[0])
                    if (preview.renderer)
                        foreach (var m in preview.renderer.sharedMaterials
                            .Where(m => m && m.name.StartsWith(MaterialPrefix)))
                            result[m.name.Substring(MaterialPrefix.Length)] = m;
            return result;
        }

        /// <summary>
        /// The preview material for a surface. A surface with none of its own gets a
        /// recoloured copy of Concrete's (or any other one's), named after the surface.
        /// </summary>
        private static Material MaterialFor(string surface, Dictionary<string, Material> materials)
        {
            if (materials.TryGetValue(surface, out var found)) return found;

            // A surface only a mod adds has no preview material of its own, so borrow
            // Concrete's under the right name.
            if (!materials.TryGetValue("Concrete", out var concrete)
                && !(concrete = materials.Values.FirstOrDefault())) return null;
            var m = new Material(concrete) { name = MaterialPrefix + surface,
                hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Shaders differ in which colour property they read, so set all three.
            foreach (var p in new[] { "_Color", "_BaseColor", "_MainColor" })
                if (m.HasProperty(p)) m.SetColor(p, new Color(0.55f, 0.25f, 0.9f));
            // The recoloured copy is cached, so each surface gets only one copy.
            materials[surface] = m;
            return m;
        }

        /// <summary>The plan as a strip mesh: road down the middle, a raised border either
        /// side, and a skirt hanging below the outer edge.</summary>
        private static Mesh BuildMesh(List<RoutePlanner.Placed> plan, RouteData route,
            out List<string> submeshSurfaces)
        {
            // One submesh per surface, in the order first met, so each gets its own material.
            var vertices = new List<Vector3>();
            var tris = new Dictionary<string, List<int>>();
            var order = new List<string>();
            List<int> tri(string surface)
            {
                if (!tris.TryGetValue(surface, out var t)) { tris[surface] = t = new List<int>(); order.Add(surface); }
                return t;
            }

            // Joins two lines of points pairwise into quads; both sides when asked.
            void band(List<Vector3> left, List<Vector3> right, List<int> triangles, bool both = false)
            {
                var index = vertices.Count;
                vertices.AddRange(left);
                vertices.AddRange(right);
                // Quads join point i to point i+1 on each line, so left and right must have the
                // same count; a single point gives no triangles.
                for (int n = left.Count, i = 0; i + 1 < n; i++)
                {
                    int l = index + i, l2 = l + 1, r = index + n + i, r2 = r + 1;
                    triangles.AddRange(new[] { l, l2, r, l2, r2, r });
                    // The same quad with the winding reversed, so walls seen from either side are
                    // not culled.
                    if (both) triangles.AddRange(new[] { l, r, l2, l2, r, r2 });
                }
            }

            foreach (var s in Sections(plan))
            {
                var p = s.Piece;
                var road = tri(RoadSurface(p, route));
                var border = tri(BorderSurface(p, route));
                // The section's points moved sideways by offset and raised by up.
                List<Vector3> line(float offset, float up) => s.Centre.Select(
                    (c, i) => c + s.Right[i] * offset + Vector3.up * up).ToList();
                band(line(-HalfRoad, 0), line(HalfRoad, 0), road);
                band(line(-HalfWidth, Lip), line(-HalfRoad, Lip), border);
                band(line(HalfRoad, Lip), line(HalfWidth, Lip), border);
                // These bands are the vertical faces: the kerb from the road up to the lip on each
                // side, then the skirt from below ground up to the outer edge.
                band(line(-HalfRoad, 0), line(-HalfRoad, Lip), border, both: true);
                band(line(HalfRoad, 0), line(HalfRoad, Lip), border, both: true);
                band(line(-HalfWidth, -Skirt), line(-HalfWidth, Lip), border, both: true);
                band(line(HalfWidth, -Skirt), line(HalfWidth, Lip), border, both: true);
            }

            // Centre it so the thumbnail frames the loop.
            var box = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) box.Encapsulate(v);
            // Vertices are shifted so the bounds are centred on the origin; this assumes at least
            // one section, since vertices[0] throws on an empty plan.
            for (int i = 0; i < vertices.Count; i++) vertices[i] -= box.center;

            var mesh = new Mesh { name = $"MoreMaps {route.name}" };
            // Past 65535 vertices the mesh needs 32-bit indices.
            if (vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            // The submesh index follows the order list, so submesh i matches materials[i] and
            // submeshSurfaces[i] set in Fill.
            mesh.subMeshCount = order.Count;
            for (int i = 0; i < order.Count; i++) mesh.SetTriangles(tris[order[i]], i);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            submeshSurfaces = order;
            return mesh;
        }

        /// <summary>
        /// Points along one line of a piece, with the sideways direction at each.
        /// </summary>
        internal sealed class Section
        {
            public RoutePlanner.Placed Piece;
            public List<Vector3> Centre = new List<Vector3>();
            public List<Vector3> Right = new List<Vector3>();
        }

        /// <summary>
        /// One section per line of each piece that isn't a gap, with points along its shape:
        /// many for a piece with its own path, fewer for a bend, a few for a slope and just
        /// the two ends for a flat straight.
        /// </summary>
        internal static List<Section> Sections(List<RoutePlanner.Placed> plan)
        {
            var sections = new List<Section>();
            foreach (var p in plan.Where(p => !p.IsGap))
                foreach (Func<float, Vector3> line in RoutePlanner.Lines(p))
                {
                    // A dot product under 0.5 means entry and exit headings are more than 60
                    // degrees apart, which is treated as a bend.
                    bool turning = Vector3.Dot(p.EntryHeading, p.ExitHeading) < 0.5f;
                    // Point count per section: 48 for a piece with its own path, 12 for a bend, 8
                    // for a slope rising or falling more than 0.1, and otherwise 1 step, which
                    // gives just the two ends.
                    int steps = p.Path != null ? 48 : turning ? 12
                        : Mathf.Abs(p.Exit.y - p.Entry.y) > 0.1f ? 8 : 1;

                    var s = new Section { Piece = p };
                    for (int i = 0; i <= steps; i++)
                    {
                        float u = (float)i / steps;
                        // Heading along the line, flattened, so the sideways direction stays level.
                        Vector3 tangent = line(Mathf.Min(1, u + 0.01f)) - line(Mathf.Max(0, u - 0.01f));
                        // With y zeroed, Right is level even on a slope, so the road and borders
                        // never tilt sideways; a vertical tangent would make Right zero.
                        tangent.y = 0;
                        s.Centre.Add(line(u));
                        s.Right.Add(Vector3.Cross(Vector3.up, tangent.normalized));
                    }
                    sections.Add(s);
                }
            return sections;
        }

        /// <summary>A picture shipped next to the route, if any:
        /// <c>{name}.preview.png</c> is the card next to the route name, <c>{name}.thumb.png</c>
        /// the thumbnail.</summary>
        private static Texture2D LoadTexture(string path)
        {
            if (!File.Exists(path)) return null;
            var texture = new Texture2D(2, 2, TextureFormat.RGB24, false)
                { name = Path.GetFileNameWithoutExtension(path) };
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
            {
                Plugin.Log.LogWarning($"LevelSelect: can't read {path}");
                return null;
            }
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return texture;
        }

        /// <summary>
        /// Render the level's preview mesh with its own materials from a camera above and
        /// in front of it, and save the picture as <c>preview-{name}-select.png</c> in the
        /// plugin's folder.
        /// </summary>
        internal static IEnumerator RenderPreviewMesh(Level level)
        {
            if (level.previewMeshes == null || level.previewMeshes.Length == 0
                || !level.previewMeshes[0].mesh) yield break;
            var pm = level.previewMeshes[0];

            var meshGo = new GameObject("MoreMapsSelectPreview");
            // Placed high above the scene so the level's own geometry stays out of the shot.
            meshGo.transform.position = new Vector3(0, 3000, 0);
            meshGo.AddComponent<MeshFilter>().sharedMesh = pm.mesh;
            meshGo.AddComponent<MeshRenderer>().materials = pm.renderer.sharedMaterials;

            var camGo = new GameObject("MoreMapsSelectCamera");
            var cam = camGo.AddComponent<Camera>();
            // Off, so it draws only on the Render call below and not over the game view meanwhile.
            cam.enabled = false;

            // Far enough back, scaled by the mesh's size, that the whole plan is in view.
            var bounds = pm.mesh.bounds;
            float diagonal = bounds.size.magnitude;
            // The camera sits behind and above by an amount scaled by the bounds diagonal, so
            // large and small routes are framed alike; Lip is also used here as the height factor.
            camGo.transform.position = meshGo.transform.position + new Vector3(0, Lip, -.8f) * diagonal;
            camGo.transform.rotation = Quaternion.LookRotation(meshGo.transform.position - camGo.transform.position);
            // Four times the diagonal keeps the whole mesh inside the far plane at that distance.
            cam.farClipPlane = diagonal * 4;

            // Wait for the frame to end before rendering.
            yield return new WaitForEndOfFrame();

            var res = new RenderTexture(800, 600, 24);
            cam.targetTexture = res;
            cam.Render();
            // ReadPixels reads from the active render texture, so it has to be set before the read
            // and cleared afterwards.
            RenderTexture.active = res;
            var tex = new Texture2D(800, 600, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, 800, 600), 0, 0);
            RenderTexture.active = null;
            cam.targetTexture = null;

            string path = Path.Combine(Plugin.Dir, $"preview-{level.name}-select.png");
            File.WriteAllBytes(path, Png.Encode(tex.GetPixels32(), 800, 600, flip: false));
            Plugin.Log.LogInfo($"LevelSelect: wrote {path}");
            // Everything created here is destroyed; the shared mesh and materials are left alone.
            Object.Destroy(tex); Object.Destroy(res);
            Object.Destroy(camGo); Object.Destroy(meshGo);
        }

        /// <summary>Prefix of the preview material names we borrow and then own.</summary>
        private const string MaterialPrefix = "LevelMeshPreview_";
    }
}
