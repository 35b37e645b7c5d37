using System.Collections.Generic;
using System.Diagnostics;
using Game.Levels;
using HarmonyLib;
using UnityEngine;
using World;

namespace LanleVo.MapKit.Loader
{
    // Fits a level's scenery to a map of another size. It scales the biomes up to the map's extent. It hides
    // what would reach onto the track, and what would then be left standing on nothing.
    internal static class EnvironmentFit
    {
        private const float MaxScale = 4f;
        private const float Clearance = 15f;
        private const float Headroom = 25f;
        private const float Below = 2f;
        private static readonly HashSet<int> HiddenByFit = new HashSet<int>();

        // The scenery a level shows, wherever the game put it.
        //
        // LevelDefinition keeps its environment biomes in a private dictionary, plus a field for the rush mode one.
        public static List<GameObject> BiomeRoots(LevelDefinition def)
        {
            List<GameObject> roots = new List<GameObject>();
            Dictionary<Surface, (LevelEnvironmentBiome, GameObject)> biomes = Traverse.Create(def)
                .Field("_environmentBiomes").GetValue<Dictionary<Surface, (LevelEnvironmentBiome, GameObject)>>();
            if (biomes != null)
            {
                foreach ((LevelEnvironmentBiome _, GameObject biome) in biomes.Values)
                {
                    if (biome != null) roots.Add(biome);
                }
            }
            // The rush-mode biome is read as a Component, and its GameObject is added alongside
            // the others.
            Component rush = Traverse.Create(def).Field("_rushModeEnvironmentBiome").GetValue<Component>();
            if (rush != null) roots.Add(rush.gameObject);
            return roots;
        }

        public static void Apply(LevelDefinition def)
        {
            // Nothing is done until a map has been built, or when there is no level.
            if (MapBuilder.BuiltFor == null || def == null) return;
            if (MapBuilder.SameAsHost)
            {
                // The map lies where the host's own track was, so the scenery already fits it.
                LoaderPlugin.Log.LogInfo("Scenery kept as the host has it: the map lies where the host's own track was.");
                return;
            }
            Stopwatch watch = Stopwatch.StartNew();
            // Scale is the track's extent over the host's, kept between 1 and MaxScale, so scenery
            // is only ever enlarged. For example, a 1500 m map on a 500 m host gives x3.0, a 3000
            // m map gives x4.0, and a 300 m map gives x1.0. A host extent of 1 m or less is
            // treated as no scaling.
            float scale = MapBuilder.HostExtent > 1f
                ? Mathf.Clamp(MapBuilder.TrackExtent / MapBuilder.HostExtent, 1f, MaxScale)
                : 1f;
            Track track = Track.Of(def);
            List<List<Piece>> biomes = new List<List<Piece>>();
            List<Mesh> heavy = new List<Mesh>();
            foreach (GameObject biome in BiomeRoots(def))
            {
                // The scale must be set before Piece.All runs, because each piece's world bounds
                // and geometry are taken from the transform at that moment.
                biome.transform.localScale = Vector3.one * scale;
                List<Piece> pieces = Piece.All(biome);
                foreach (Piece piece in pieces)
                {
                    // Only what is shown, or was hidden by an earlier fit, is tested.
                    piece.Shown = piece.Visible || piece.HiddenBefore;
                    piece.Near = piece.Shown && track.Near(piece.Bounds);
                    if (piece.Near) heavy.Add(piece.Mesh);
                }
                biomes.Add(pieces);
            }
            // The timings are split into collecting, reading meshes and testing for the log line.
            long collected = watch.ElapsedMilliseconds;
            // Read every candidate mesh before the first test.
            MeshGeometry.Prefetch(heavy);
            foreach (Mesh mesh in heavy) MeshGeometry.TryGet(mesh, out _, out _);
            long geometry = watch.ElapsedMilliseconds;
            int tested = 0, blocked = 0, unreadable = 0, stranded = 0;
            foreach (List<Piece> biome in biomes)
            {
                foreach (Piece piece in biome)
                {
                    if (!piece.Near) continue;
                    tested++;
                    bool? reaches = Blocks(piece, track);
                    // A piece whose mesh cannot be read is hidden as if it blocked, but it is
                    // counted apart in the log.
                    if (reaches != false)
                    {
                        if (reaches == null) unreadable++;
                        else blocked++;
                        piece.Hidden = true;
                    }
                }
                // This runs after every blocking piece in this biome is marked, so supports only
                // count as gone once all of them are known. Only pieces of the same biome can hold
                // each other up.
                stranded += HideStranded(biome, track.Sea);
                foreach (Piece piece in biome)
                {
                    if (!piece.Hidden)
                    {
                        // A piece an earlier fit hid that no longer reaches the track is shown again.
                        if (piece.HiddenBefore) { piece.Go.SetActive(true); HiddenByFit.Remove(piece.Go.GetInstanceID()); }
                        continue;
                    }
                    piece.Go.SetActive(false);
                    // The instance id is recorded so later fits and Problems can tell pieces this
                    // code hid from pieces the game hid itself.
                    HiddenByFit.Add(piece.Go.GetInstanceID());
                }
            }
            string unread = unreadable > 0 ? $", {unreadable} by their bounds (GPU read failed)" : "";
            LoaderPlugin.Log.LogInfo($"Scenery scaled x{scale:0.0} for a {MapBuilder.TrackExtent:0} m map (host " +
                $"{MapBuilder.HostExtent:0} m); {tested} piece(s) near the track, {blocked} hidden off the track" +
                $"{unread}, {stranded} left standing on nothing hidden too ({watch.ElapsedMilliseconds} ms: " +
                $"{collected} collecting, {geometry - collected} reading meshes, " +
                $"{watch.ElapsedMilliseconds - geometry} testing).");
        }

        // What still reaches the track or floats among the shown scenery, one line per piece.
        internal static List<string> Problems(LevelDefinition def)
        {
            List<string> problems = new List<string>();
            if (def == null) return problems;
            Track track = Track.Of(def);
            foreach (GameObject biome in BiomeRoots(def))
            {
                List<Piece> pieces = Piece.All(biome);
                foreach (Piece piece in pieces)
                {
                    piece.Shown = piece.Visible || piece.HiddenBefore;
                    // The hidden state is rebuilt only from this code's record, so only fit-hidden
                    // pieces count as missing supports.
                    piece.Hidden = piece.HiddenBefore && !piece.Visible;
                }
                foreach (Piece piece in pieces)
                {
                    if (!piece.Visible) continue;
                    if (track.Near(piece.Bounds))
                    {
                        bool? reaches = Blocks(piece, track);
                        if (reaches == null) problems.Add(biome.name + "/" + piece.Name + ": mesh not readable");
                        else if (reaches == true) problems.Add(biome.name + "/" + piece.Name + ": reaches the track");
                    }
                    // When this returns true, under is never null.
                    if (IsStranded(piece, pieces, track.Sea, out Piece under))
                        problems.Add(biome.name + "/" + piece.Name + ": floats (stood on hidden " + under.Name + ")");
                }
            }
            return problems;
        }

        // Hides what stands on nothing once every piece that touches a track is down, repeatedly, because each
        // pass can strand what the last one stood on.
        private static int HideStranded(List<Piece> pieces, float sea)
        {
            int hidden = 0;
            // There are at most four passes, so a chain of supports deeper than that can leave
            // pieces still floating.
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (Piece piece in pieces)
                {
                    if (!piece.Shown || piece.Hidden) continue;
                    if (!IsStranded(piece, pieces, sea, out _)) continue;
                    piece.Hidden = true;
                    any = true;
                    hidden++;
                }
                if (!any) break;
            }
            return hidden;
        }

        private static bool IsStranded(Piece p, List<Piece> pieces, float sea, out Piece under)
        {
            under = null;
            // A piece whose bottom is lower than 1 m above the fog plane is never stranded.
            // Without a fog plane Sea stays negative infinity and nothing is exempt.
            if (p.Bounds.min.y < sea + 1f) return false;
            foreach (Piece other in pieces)
            {
                // The piece must first stand on a hidden piece. Something that stood on no piece
                // at all is left alone.
                if (ReferenceEquals(other, p) || !other.Shown || !other.Hidden) continue;
                if (StandsOn(p, other)) { under = other; break; }
            }
            if (under == null) return false;
            foreach (Piece other in pieces)
            {
                // Any shown, unhidden support keeps the piece standing, even if another support
                // was hidden.
                if (ReferenceEquals(other, p) || !other.Shown || other.Hidden) continue;
                if (StandsOn(p, other)) return false;
            }
            return true;
        }

        // Whether p rests on support: the footprints overlap, and support's surface under the centre of p or
        // one of four points around it lies between a little below p's bottom and half way up p.
        private static bool StandsOn(Piece p, Piece support)
        {
            Bounds a = p.Bounds, b = support.Bounds;
            // The tolerance below is the larger of Below and a tenth of p's height. For example, a
            // 40 m tall piece with its bottom at y 10 gives lo 6 and hi 30.
            float below = Mathf.Max(Below, 0.1f * a.size.y);
            float lo = a.min.y - below, hi = a.min.y + 0.5f * a.size.y;
            // These cheap box rejections come before the support's mesh is read.
            if (b.max.y < lo || b.min.y > hi) return false;
            if (a.max.x < b.min.x || a.min.x > b.max.x || a.max.z < b.min.z || a.min.z > b.max.z) return false;
            if (!support.TryGeometry(out Vector3[] sv, out int[] st)) return false;
            // The side samples lie 60% of the way from p's centre to its edge.
            float rx = a.extents.x * 0.6f, rz = a.extents.z * 0.6f;
            for (int s = 0; s < 5; s++)
            {
                float x = a.center.x + (s == 1 ? rx : s == 2 ? -rx : 0f);
                float z = a.center.z + (s == 3 ? rz : s == 4 ? -rz : 0f);
                for (int t = 0; t + 2 < st.Length; t += 3)
                {
                    if (HeightAt(sv[st[t]], sv[st[t + 1]], sv[st[t + 2]], x, z, out float y) &&
                        y >= lo && y <= hi) return true;
                }
            }
            return false;
        }

        // The level's tiles as boxes. A big tile with a readable mesh gives one box per cell its triangles
        // reach. Any other tile gives its renderer's bounds. Each box comes with the larger box around it that
        // scenery must keep out of.
        private sealed class Track
        {
            private const float Cell = 10f;
            public Bounds All;
            // The height of the level's fog plane; nothing lower than just above it counts as stranded.
            public float Sea = float.NegativeInfinity;
            public readonly List<Bounds> Tiles = new List<Bounds>();
            public readonly List<Bounds> Keep = new List<Bounds>();

            public static Track Of(LevelDefinition def)
            {
                Track track = new Track();
                List<(MeshRenderer Renderer, Mesh Mesh, Matrix4x4 ToWorld)> tiles =
                    new List<(MeshRenderer, Mesh, Matrix4x4)>();
                foreach (LevelTileObject tile in def.tiles)
                {
                    MeshRenderer r = tile != null ? tile.GetComponent<MeshRenderer>() : null;
                    if (r == null) continue;
                    MeshFilter f = tile.GetComponent<MeshFilter>();
                    tiles.Add((r, f != null ? f.sharedMesh : null, tile.transform.localToWorldMatrix));
                }
                List<Mesh> heavy = new List<Mesh>();
                foreach ((MeshRenderer renderer, Mesh mesh, _) in tiles)
                {
                    if (mesh != null && Big(renderer.bounds)) heavy.Add(mesh);
                }
                MeshGeometry.Prefetch(heavy);
                foreach ((MeshRenderer renderer, Mesh mesh, Matrix4x4 toWorld) in tiles)
                {
                    Bounds box = renderer.bounds;
                    if (mesh == null || !Big(box) || !MeshGeometry.TryGet(mesh, out Vector3[] vertices, out int[] triangles))
                    {
                        track.Add(box);
                        continue;
                    }
                    // Cut the footprint into cells and keep only those the triangles reach, so one high part
                    // does not lift the whole tile.
                    Dictionary<(int, int), Bounds> cells = new Dictionary<(int, int), Bounds>();
                    for (int t = 0; t + 2 < triangles.Length; t += 3)
                    {
                        Vector3 a = toWorld.MultiplyPoint3x4(vertices[triangles[t]]);
                        Vector3 b = toWorld.MultiplyPoint3x4(vertices[triangles[t + 1]]);
                        Vector3 c = toWorld.MultiplyPoint3x4(vertices[triangles[t + 2]]);
                        Vector3 centroid = (a + b + c) / 3f;
                        // Triangles are keyed by their centroid on a 10 m grid, and floor keeps
                        // negative sides apart. For example, x 23.5 goes to 2 and x -0.5 goes to
                        // -1.
                        var key = (Mathf.FloorToInt(centroid.x / Cell), Mathf.FloorToInt(centroid.z / Cell));
                        // A new cell starts as a zero-size box at a, so Encapsulate does not
                        // stretch it to the origin.
                        Bounds cell = cells.TryGetValue(key, out Bounds found) ? found : new Bounds(a, Vector3.zero);
                        cell.Encapsulate(a); cell.Encapsulate(b); cell.Encapsulate(c);
                        cells[key] = cell;
                    }
                    // A mesh with no triangles falls back to the renderer's bounds, so the tile
                    // still counts.
                    if (cells.Count == 0) track.Add(box);
                    foreach (Bounds cell in cells.Values) track.Add(cell);
                }
                if (def.fogPlane != null) track.Sea = def.fogPlane.transform.position.y;
                return track;
            }

            // Whether a tile is wide enough for its mesh to be worth reading.
            private static bool Big(Bounds b) => b.size.x > Clearance || b.size.z > Clearance;

            // The box a tile makes up for the buildings: from 2 m below it to 25 m above it, and 15 m out on
            // each side.
            private void Add(Bounds b)
            {
                // The keep box spans from 2 m under the tile to 25 m over it, plus 15 m on each
                // side. For example, a tile 20 m wide with y 0..1 gives a 50 m wide box covering y
                // -2..26, centred at 12.
                Bounds keep = new Bounds(new Vector3(b.center.x, (b.min.y - Below + b.max.y + Headroom) * 0.5f, b.center.z),
                    new Vector3(b.size.x + 30f, b.size.y + Below + Headroom, b.size.z + 30f));
                // The first box is assigned rather than encapsulated, because All's default box at
                // the origin would otherwise be swallowed into it.
                if (Tiles.Count == 0) All = keep; else All.Encapsulate(keep);
                Tiles.Add(b);
                Keep.Add(keep);
            }

            public bool Near(Bounds piece)
            {
                // All is one box around every keep box, so a piece far from the track is rejected
                // without looping.
                if (Tiles.Count == 0 || !Overlaps(All, piece)) return false;
                foreach (Bounds b in Keep)
                {
                    if (Overlaps(b, piece)) return true;
                }
                return false;
            }
        }

        // One drawn mesh under a biome root. Its bounds and geometry are the mesh's, taken to world space by
        // the object's transform.
        private sealed class Piece
        {
            public GameObject Go;
            public string Name;
            public Mesh Mesh;
            public Bounds Bounds;               // the mesh's bounds in world coordinates
            public bool Visible;
            public bool HiddenBefore;
            public bool Shown;
            public bool Near;
            public bool Hidden;

            public static List<Piece> All(GameObject root)
            {
                List<Piece> pieces = new List<Piece>();
                foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Only a mesh that has a renderer is drawn.
                    if (filter.sharedMesh == null || filter.GetComponent<MeshRenderer>() == null) continue;
                    Matrix4x4 toWorld = filter.transform.localToWorldMatrix;
                    pieces.Add(new Piece
                    {
                        Go = filter.gameObject,
                        Name = filter.gameObject.name,
                        Mesh = filter.sharedMesh,
                        ToWorld = toWorld,
                        Bounds = MapBuilder.TransformBounds(filter.sharedMesh.bounds, toWorld),
                        Visible = ActiveUnder(filter.transform, root.transform),
                        HiddenBefore = HiddenByFit.Contains(filter.gameObject.GetInstanceID()),
                    });
                }
                return pieces;
            }

            private static bool ActiveUnder(Transform t, Transform root)
            {
                // Only activeSelf is checked, and only up to the root, so the root's own state and
                // its parents' states do not affect Visible.
                for (Transform at = t; at != null && at != root; at = at.parent)
                {
                    if (!at.gameObject.activeSelf) return false;
                }
                return true;
            }

            /// <summary>
            /// The mesh is read once and the result is cached, including a failure. Vertices go to
            /// world space with the ToWorld taken in All, so a transform change afterwards is not
            /// seen.
            /// </summary>
            public bool TryGeometry(out Vector3[] vertices, out int[] triangles)
            {
                if (!_read)
                {
                    _read = true;
                    if (MeshGeometry.TryGet(Mesh, out Vector3[] local, out _triangles))
                    {
                        _vertices = new Vector3[local.Length];
                        for (int i = 0; i < local.Length; i++) _vertices[i] = ToWorld.MultiplyPoint3x4(local[i]);
                    }
                }
                vertices = _vertices;
                triangles = _triangles;
                return _vertices != null;
            }

            public Matrix4x4 ToWorld;
            private Vector3[] _vertices;
            private int[] _triangles;
            private bool _read;
        }

        // Whether the mesh's triangles reach up into the track's boxes, or rise above a tile under it.
        // null when the mesh cannot be read.
        private static bool? Blocks(Piece p, Track track)
        {
            if (!p.TryGeometry(out Vector3[] vertices, out int[] triangles)) return null;
            List<Bounds> reached = new List<Bounds>(), standing = new List<Bounds>();
            for (int b = 0; b < track.Tiles.Count; b++)
            {
                // A piece is tested only against the keep boxes its own bounds overlap.
                if (Overlaps(track.Keep[b], p.Bounds)) reached.Add(track.Keep[b]);
                // A tile whose middle lies within the piece's footprint, below the piece's top.
                Bounds t = track.Tiles[b];
                if (InsideXZ(p.Bounds, t.center) && p.Bounds.max.y > t.max.y) standing.Add(t);
            }
            for (int t0 = 0; t0 + 2 < triangles.Length; t0 += 3)
            {
                Vector3 a = vertices[triangles[t0]], b = vertices[triangles[t0 + 1]], c = vertices[triangles[t0 + 2]];
                Vector3 lo = Vector3.Min(Vector3.Min(a, b), c), hi = Vector3.Max(Vector3.Max(a, b), c);
                // Triangles wholly outside All sideways, or wholly below it, cannot touch any keep
                // box.
                if (hi.x < track.All.min.x || lo.x > track.All.max.x ||
                    hi.z < track.All.min.z || lo.z > track.All.max.z || hi.y < track.All.min.y) continue;
                foreach (Bounds box in reached)
                {
                    if (!Overlaps(lo, hi, box)) continue;
                    if (TriangleTouchesBox(a, b, c, box.center, box.extents)) return true;
                }
                foreach (Bounds box in standing)
                {
                    // A triangle that rises higher than the tile's top, straight over the tile's
                    // centre, counts as blocking.
                    if (!HeightAt(a, b, c, box.center.x, box.center.z, out float y) || y <= box.max.y) continue;
                    return true;
                }
            }
            return false;
        }

        private static bool Overlaps(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y &&
            a.min.z <= b.max.z && a.max.z >= b.min.z;

        private static bool Overlaps(Vector3 min, Vector3 max, Bounds b) =>
            min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y &&
            min.z <= b.max.z && max.z >= b.min.z;

        private static bool InsideXZ(Bounds b, Vector3 p) =>
            p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z;

        // The y under (x, z) on the triangle's plane, where its footprint holds the point.
        private static bool HeightAt(Vector3 a, Vector3 b, Vector3 c, float x, float z, out float y)
        {
            y = 0f;
            if (x < Mathf.Min(a.x, Mathf.Min(b.x, c.x)) || x > Mathf.Max(a.x, Mathf.Max(b.x, c.x)) ||
                z < Mathf.Min(a.z, Mathf.Min(b.z, c.z)) || z > Mathf.Max(a.z, Mathf.Max(b.z, c.z))) return false;
            float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            // A triangle that is vertical or degenerate seen from above has no single height, so
            // it gives none.
            if (Mathf.Abs(d) < 1e-6f) return false;
            // u and v are the barycentric weights of a and b at (x, z). Points on an edge count as
            // inside.
            float u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / d;
            float v = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / d;
            if (u < 0f || v < 0f || u + v > 1f) return false;
            y = u * a.y + v * b.y + (1f - u - v) * c.y;
            return true;
        }

        // Triangle-box overlap by the separating axis test: the triangle's normal and the nine edge axes,
        // reported overlapping when none of them separates.
        private static bool TriangleTouchesBox(Vector3 v0i, Vector3 v1i, Vector3 v2i, Vector3 center, Vector3 half)
        {
            Vector3 v0 = v0i - center, v1 = v1i - center, v2 = v2i - center;
            Vector3 e0 = v1 - v0, e1 = v2 - v1, e2 = v0 - v2;
            if (Apart(Vector3.Cross(e0, e1), v0, v1, v2, half)) return false;
            return !EdgeApart(e0, v0, v1, v2, half) && !EdgeApart(e1, v0, v1, v2, half) && !EdgeApart(e2, v0, v1, v2, half);
        }

        private static bool EdgeApart(Vector3 e, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 half) =>
            Apart(new Vector3(0f, -e.z, e.y), v0, v1, v2, half) ||
            Apart(new Vector3(e.z, 0f, -e.x), v0, v1, v2, half) ||
            Apart(new Vector3(-e.y, e.x, 0f), v0, v1, v2, half);

        private static bool Apart(Vector3 axis, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 half)
        {
            float r = half.x * Mathf.Abs(axis.x) + half.y * Mathf.Abs(axis.y) + half.z * Mathf.Abs(axis.z);
            float p0 = Vector3.Dot(axis, v0), p1 = Vector3.Dot(axis, v1), p2 = Vector3.Dot(axis, v2);
            // The triangle is separated on this axis when all three of its projections lie past
            // the box's projected half-size r on the same side.
            return Mathf.Min(p0, Mathf.Min(p1, p2)) > r || Mathf.Max(p0, Mathf.Max(p1, p2)) < -r;
        }
    }
}
