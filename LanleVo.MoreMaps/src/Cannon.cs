/*
 * Builds a cannon track piece as one GameObject: a four-submesh mesh for the barrel, collars,
 * carriage and wheels, box colliders that stand in for the curved shapes, and a child trigger that
 * carries a CannonLaunch. Build reads speed, pitch and aim from PieceData through Speed, Pitch and
 * Axis and places the object at entry, facing heading. It then bakes the world-space launch
 * velocity into the trigger. When a player's ball touches the trigger, CannonLaunch plays a blast
 * on every client and, on the owning client only, replaces the ball's velocity. Materials are
 * copies of a loaded toon material, cached by colour in a static dictionary that every cannon
 * shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sounds.SplitScreenAudio;
using UnityEngine;

namespace LanleVo.MoreMaps
{
    /// <summary>
    /// The cannon piece: a barrel on a carriage with a trigger near the breech that launches
    /// the player's ball along the barrel axis.
    /// </summary>
    internal static class Cannon
    {
        internal const float Length = 20f;
        /// <summary>
        /// The barrel wall is 0.8 thick; the collider slats in AddColliders span radius 3.2 to 4.3,
        /// so their inner faces line up with InnerRadius.
        /// </summary>
        private const float BarrelLength = 16f, OuterRadius = 4f, InnerRadius = 3.2f;
        private const float BreechZ = 4f;
        /// <summary>
        /// Keyed by colour, so all cannons share one material per colour; an entry whose material
        /// has been destroyed is rebuilt by Toon.
        /// </summary>
        private static readonly Dictionary<Color32, Material> Cache = new Dictionary<Color32, Material>();
        /// <summary>
        /// The template is found once by a name search and then reused for every new colour.
        /// </summary>
        private static Material _toonWhite;

        // Defaults when the piece leaves them unset: 60 m/s at 25°.
        internal static float Speed(PieceData d) => d.speed > 0 ? d.speed : 60f;
        /// <summary>
        /// Only zero counts as unset, so a negative pitch such as -10 is kept and points the barrel
        /// below horizontal.
        /// </summary>
        internal static float Pitch(PieceData d) => d.pitch != 0 ? d.pitch : 25f;

        /// <summary>What pitch and aim mean: pitch tilts up off horizontal; aim then swings the
        /// mouth sideways.</summary>
        internal static Vector3 Axis(PieceData d)
            => Quaternion.Euler(-Pitch(d), d.aim, 0f) * Vector3.forward;

        /// <summary>Local position of the launch trigger in the cannon's frame.</summary>
        internal static Vector3 LaunchPoint => new Vector3(0f, 1.92f, 5.5f);
        /// <summary>
        /// Heading becomes the piece's local +z and world up stays local +y; Axis, LaunchPoint and
        /// the whole mesh are expressed in this frame.
        /// </summary>
        internal static Quaternion Frame(Vector3 heading) => Quaternion.LookRotation(heading, Vector3.up);

        // ------------------------------------------------------------------ mesh

        internal static GameObject Build(PieceData d, Vector3 entry, Vector3 heading, string name)
        {
            var go = new GameObject(name);
            // Everything below is built in local space; only velocity and exitPoint are converted
            // to world space, so they reflect the pose set here.
            go.transform.SetPositionAndRotation(entry, Frame(heading));
            // With the default 25° and aim 0, axis is about (0, 0.42, 0.91), so the barrel rises
            // about 16 × 0.42 ≈ 6.8 over its length.
            var axis = Axis(d);
            // The barrel grows from this point along axis, so when the barrel is level BreechZ
            // plus BarrelLength gives Length.
            var breech = new Vector3(0f, 3.5f, BreechZ);

            // Barrel + cheeks carry the aim. Lobed collar at the root.
            var barrel = Quaternion.Euler(0f, d.aim, 0f);
            // The submesh indices 0 to 3 passed below must line up with the four materials set on
            // the renderer, in the same order.
            var m = new MeshBuilder(4);                                // barrel, collars, carriage, wheels
            // A hollow tube, so the bore stays open and is visible from the mouth.
            m.Tube(breech, axis, BarrelLength, OuterRadius, InnerRadius, 0);
            // Collars start at 0.2, 7.5 and 14.4 along the barrel, and the last one ends flush at
            // 16; an inner radius of 4.02 keeps their inner walls from coinciding with the
            // barrel's outer wall.
            m.Tube(breech + axis * 0.2f, axis, 1.4f, OuterRadius + 0.45f, OuterRadius + 0.02f, 1);
            m.Tube(breech + axis * 7.5f, axis, 1.0f, OuterRadius + 0.3f, OuterRadius + 0.02f, 1);
            m.Tube(breech + axis * (BarrelLength - 1.6f), axis, 1.6f, OuterRadius + 0.55f, OuterRadius + 0.02f, 1);

            // mid lies 4.8 along the barrel; at the default pitch and aim 0 it is about (0, 5.53,
            // 8.35), and the cheeks, wheels and base are placed from it.
            var mid = breech + axis * 4.8f;
            foreach (var side in new[] { -1f, 1f })
            {
                // A centre at mid.y/2 + 0.2 with a height of mid.y + 0.8 makes each cheek span y
                // from -0.2 to mid.y + 0.6, which is -0.2 to 6.13 at the default pitch.
                var c = new Vector3(mid.x + side * (OuterRadius + 0.7f), mid.y * 0.5f + 0.2f, mid.z);
                // Cheeks turn with aim only, so pitch tilts the barrel while the carriage stays
                // level.
                m.Box(c, new Vector3(1.2f, mid.y + 0.8f, 7f), barrel, 2);
                // The axle runs along the yawed x axis; a radius of 2.8 at a height of 2.8 puts
                // the rim on the ground at y 0.
                m.Cylinder(new Vector3(mid.x + side * 6.0f, 2.8f, mid.z - 1f), barrel * Vector3.right, 0.6f, 2.8f, 3);
            }
            // The base is 0.7 thick and centred at 0.35, so its underside sits at y 0.
            m.Box(new Vector3(mid.x, 0.35f, mid.z), new Vector3(10.6f, 0.7f, 8f), barrel, 2);

            go.AddComponent<MeshFilter>().sharedMesh = m.ToMesh("MoreMaps Cannon");
            // An entry is null when Toon finds no toon template.
            go.AddComponent<MeshRenderer>().materials = new[]
            {
                Toon(new Color32(58, 63, 74, 255)),      // barrel: dark steel
                Toon(new Color32(224, 176, 48, 255)),    // collars: brass
                Toon(new Color32(150, 40, 40, 255)),     // cheeks and base: red
                Toon(new Color32(30, 30, 34, 255)),      // wheels: near black
            };
            // Boxes stand in for the mesh shapes; the barrel is built from slats so its bore stays
            // open.
            AddColliders(go, breech, axis, barrel, mid);

            // The launch trigger: one static box that fires whatever ball touches it.
            var launch = new GameObject("LaunchTrigger");
            // Passing false keeps the local pose, so LaunchPoint is read in the cannon frame.
            launch.transform.SetParent(go.transform, false);
            // If no Obstacle layer exists, the trigger stays on the default layer.
            var layer = LayerMask.NameToLayer("Obstacle");
            if (layer >= 0) launch.layer = layer;
            launch.transform.localPosition = LaunchPoint;
            var box = launch.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // In the cannon frame the box spans z 2.5 to 7.0, y -1.28 to 5.12 and x ±1.5.
            box.center = new Vector3(0f, 0f, -0.75f);
            box.size = new Vector3(3f, 6.4f, 4.5f);
            var launcher = launch.AddComponent<CannonLaunch>();
            // Axis is in the piece frame, so the world rotation turns it into the world launch
            // direction; the default 60 at 25° gives about (0, 25.4, 54.4) when heading is world
            // forward.
            launcher.velocity = go.transform.rotation * axis * Speed(d);
            // A world point 1 past the muzzle, that is 17 along axis from the breech.
            launcher.exitPoint = go.transform.TransformPoint(breech + axis * (BarrelLength + 1f));
            return go;
        }

        // ------------------------------------------------------------------ colliders

        /// <summary>Box colliders on the road layer and the default layer: barrel slats,
        /// cheeks, wheels and base.</summary>
        private static void AddColliders(GameObject go, Vector3 breech, Vector3 axis, Quaternion barrel, Vector3 mid)
        {
            // Layer 0 is always included; RoadCombined is added only when that layer exists, and
            // Distinct drops a repeat.
            var layers = new[] { LayerMask.NameToLayer("RoadCombined"), 0 }
                .Where(l => l >= 0).Distinct().ToArray();
            // Each call makes one child per entry in layers, so every shape exists once per layer
            // with the same size and pose.
            void Box(string name, Vector3 centre, Quaternion rotation, Vector3 size)
            {
                foreach (var l in layers)
                {
                    var c = new GameObject(name) { layer = l };
                    c.transform.SetParent(go.transform, false);
                    c.transform.localPosition = centre;
                    c.transform.localRotation = rotation;
                    c.AddComponent<BoxCollider>().size = size;
                }
            }

            // Flat bars around the barrel axis, each running the barrel's length.
            var ring = Vector3.Cross(Vector3.up, axis).normalized;
            // ring is the horizontal side direction and up is perpendicular to both it and axis;
            // together they give the two radial axes the slats are spread over.
            var up = Vector3.Cross(axis, ring);
            // This gives 16 slats; the angle step below divides by BarrelLength, which equals
            // slats here, so the slats sit 22.5° apart.
            var slats = (int)Mathf.Round(BarrelLength);
            // The width is the chord of one 22.5° sector at radius 4.3 (2 × 4.3 × tan 11.25° ≈
            // 1.71) plus 0.1, about 1.81, so neighbouring slats overlap and leave no gap.
            var barThick = 8.6f * Mathf.Tan((float)(Math.PI / slats)) + 0.1f;
            for (var i = 0; i < slats; i++)
            {
                var a = i * (float)(2 * Math.PI / BarrelLength);
                var dir = ring * Mathf.Cos(a) + up * Mathf.Sin(a);
                // Each slat is centred 8 along the axis (mid-barrel) and 3.75 out; with a radial
                // thickness of 1.1 it spans radius 3.2 to 4.3, and LookRotation puts z along the
                // barrel and y radial to match the size order.
                Box($"BarrelSlat{i:D2}", breech + axis * 8f + dir * 3.75f,
                    Quaternion.LookRotation(axis, dir), new Vector3(barThick, 1.1f, BarrelLength));
            }
            foreach (var side in new[] { -1f, 1f })
            {
                // Cheek, wheel and base boxes repeat the mesh positions; each wheel is a 4.8
                // square box inside its 5.6 diameter.
                Box(side < 0 ? "CheekLeft" : "CheekRight", new Vector3(mid.x + side * (OuterRadius + 0.7f), mid.y * 0.5f + 0.2f, mid.z), barrel, new Vector3(1.2f, mid.y + 0.8f, 7f));
                Box(side < 0 ? "WheelLeft" : "WheelRight", new Vector3(mid.x + side * 6.0f, 2.8f, mid.z - 1f), barrel, new Vector3(1.2f, 4.8f, 4.8f));
            }
            Box("Base", new Vector3(mid.x, 0.35f, mid.z), barrel, new Vector3(10.6f, 0.7f, 8f));
        }

        /// <summary>
        /// Returns the cached copy for this colour, or else clones the template and tints _Color.
        /// </summary>
        private static Material Toon(Color32 c)
        {
            // The m test uses Unity's destroyed-object check, so a material destroyed after
            // caching is rebuilt.
            if (Cache.TryGetValue(c, out var m) && m) return m;
            var template = _toonWhite;
            // Prefers a material named exactly ToonWhite, and otherwise takes the first whose name
            // starts with Toon; the search runs only while no template is held.
            if (!template)
                template = _toonWhite = Resources.FindObjectsOfTypeAll<Material>()
                    .FirstOrDefault(x => x && x.name == "ToonWhite")
                    ?? Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(x => x && x.name.StartsWith("Toon"));
            // Nothing is cached without a template, so later calls search again.
            if (!template) return null;
            // DontUnloadUnusedAsset keeps the copy alive through unused-asset unloads while the
            // cache still refers to it.
            m = new Material(template) { name = "ToonWhite", hideFlags = HideFlags.DontUnloadUnusedAsset };
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            Cache[c] = m;
            return m;
        }

        /// <summary>
        /// Collects one shared vertex list and one triangle list per submesh, which ToMesh packs
        /// into a Mesh. Each wall, cap and box face gets its own vertices, so RecalculateNormals
        /// smooths around a wall but keeps the edges to caps and between box faces hard.
        /// </summary>
        private sealed class MeshBuilder
        {
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<int>[] _triangles;

            public MeshBuilder(int submeshes) => _triangles = Enumerable.Range(0, submeshes).Select(_ => new List<int>()).ToArray();

            /// <summary>A tube along dir: outer wall, inner wall when inner is above zero,
            /// and a cap at each end.</summary>
            public void Tube(Vector3 start, Vector3 dir, float length, float outer, float inner, int sub, int segments = 32)
            {
                dir = dir.normalized;
                var right = Vector3.Cross(Vector3.up, dir).normalized;
                // When dir is vertical, its cross with up vanishes, so world x is used instead.
                if (right.sqrMagnitude < 0.01f) right = Vector3.right;
                // up completes a frame perpendicular to dir, so Radial traces a circle in the
                // tube's cross-section.
                var up = Vector3.Cross(dir, right);
                var end = start + dir * length;

                Vector3 Radial(float a) => right * Mathf.Cos(a) + up * Mathf.Sin(a);

                void Wall(float r, bool outward)
                {
                    var i0 = _vertices.Count;
                    // There are segments + 1 vertex pairs, and the last repeats angle 0 so the
                    // ring closes without wrapping indices; even offsets lie on the start ring and
                    // odd ones on the end ring.
                    for (var i = 0; i <= segments; i++)
                    {
                        var d = Radial((float)i / segments * (float)(2 * Math.PI));
                        _vertices.Add(start + d * r); _vertices.Add(end + d * r);
                    }
                    for (var i = 0; i < segments; i++)
                    {
                        var a0 = i0 + i * 2; var b0 = a0 + 1; var a1 = a0 + 2; var b1 = a0 + 3;
                        // Facing is the radial at the middle of the segment, flipped for the inner
                        // wall so the bore shows its inside.
                        var radial = Radial((i + 0.5f) / segments * (float)(2 * Math.PI)) * (outward ? 1 : -1);
                        Quad(a0, b0, b1, a1, radial, sub);
                    }
                }
                void Cap(Vector3 centre, Vector3 normal)
                {
                    var i0 = _vertices.Count;
                    for (var i = 0; i <= segments; i++)
                    {
                        var d = Radial((float)i / segments * (float)(2 * Math.PI));
                        _vertices.Add(centre + d * outer);
                        // Each pair runs from the outer rim to the inner rim, or to the centre for
                        // a solid tube, which gives a ring or a disc.
                        _vertices.Add(inner > 0.01f ? centre + d * inner : centre);
                    }
                    for (var i = 0; i < segments; i++)
                    {
                        var a0 = i0 + i * 2; var b0 = a0 + 1; var a1 = a0 + 2; var b1 = a0 + 3;
                        Quad(a0, a1, b1, b0, normal, sub);
                    }
                }

                // With 32 segments a hollow tube adds 4 × 66 = 264 vertices: two walls and two
                // caps.
                Wall(outer, true);
                if (inner > 0.01f) Wall(inner, false);
                Cap(start, -dir); Cap(end, dir);
            }

            /// <summary>
            /// A solid tube with 24 segments, reaching halfWidth each way along axis from centre.
            /// </summary>
            public void Cylinder(Vector3 centre, Vector3 axis, float halfWidth, float radius, int sub)
                => Tube(centre - axis.normalized * halfWidth, axis, 2 * halfWidth, radius, 0f, sub, 24);

            /// <summary>An oriented box; Quad winds each face for its outward normal, so one
            /// vertex order serves every orientation.</summary>
            public void Box(Vector3 centre, Vector3 size, Quaternion rotation, int sub)
            {
                // P maps corner signs of ±1 onto the rotated box, and each face gets four new
                // vertices.
                var h = size / 2f;
                Vector3 P(float x, float y, float z) => centre + rotation * new Vector3(x * h.x, y * h.y, z * h.z);
                void Face(Vector3 n, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
                {
                    var i = _vertices.Count;
                    _vertices.AddRange(new[] { a, b, c, d });
                    Quad(i, i + 1, i + 2, i + 3, rotation * n, sub);
                }
                Face(Vector3.forward, P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1));
                Face(Vector3.back, P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1));
                Face(Vector3.right, P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1));
                Face(Vector3.left, P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), P(-1, -1, 1));
                Face(Vector3.up, P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1));
                Face(Vector3.down, P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1));
            }

            /// <summary>
            /// Keeps the order when the cross of the first two edges points along facing and
            /// reverses both triangles otherwise, so every quad's normal agrees with facing
            /// whatever order the caller listed.
            /// </summary>
            private void Quad(int a, int b, int c, int d, Vector3 facing, int sub)
            {
                var cross = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                if (Vector3.Dot(cross, facing) >= 0)
                    _triangles[sub].AddRange(new[] { a, b, c, a, c, d });
                else
                    _triangles[sub].AddRange(new[] { a, c, b, a, d, c });
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(_vertices);
                // subMeshCount must be set before SetTriangles fills index i.
                mesh.subMeshCount = _triangles.Length;
                for (var i = 0; i < _triangles.Length; i++) mesh.SetTriangles(_triangles[i], i);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }

    /// <summary>The launch trigger: every client plays the blast, and the ball's owner sets
    /// its velocity to the launch velocity.</summary>
    internal sealed class CannonLaunch : MonoBehaviour
    {
        /// <summary>
        /// Set by Cannon.Build in world space.
        /// </summary>
        public Vector3 velocity, exitPoint;
        /// <summary>
        /// Static across all cannons, so each pair of collider name and layer is logged once.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();

        // Last fire time per sphere.
        private readonly Dictionary<Player.SphereCarController, float> _last = new Dictionary<Player.SphereCarController, float>();

        private void OnTriggerEnter(Collider other) => Fire(other);

        // Stay also fires, so a ball already inside the trigger is launched; _last limits
        // each sphere to one launch a second.
        private void OnTriggerStay(Collider other) => Fire(other);

        private void Fire(Collider other)
        {
            try
            {
            if (Seen.Add(other.name + "/" + LayerMask.LayerToName(other.gameObject.layer)))
                Plugin.Log.LogInfo($"Cannon: trigger touched by {other.name} (layer {LayerMask.LayerToName(other.gameObject.layer)})");

            // The ball is the player's networked body; only the owner's client drives the
            // rigidbody.
            var net = other.GetComponentInParent<Player.PlayerNetworking>();
            var car = net ? net.carController : null;
            // Colliders without a networked player, a car controller and a sphere rigidbody are
            // ignored.
            if (!net || !car || !car.sphereRigidbody) return;
            // The time is stamped before the owner check, so every client throttles alike: a ball
            // entering at t 10.0 fires, a stay at 10.5 is ignored, and a ball still inside at 11.0
            // fires again.
            if (_last.TryGetValue(car, out var last) && Time.time - last < 1f) return;
            _last[car] = Time.time;

            // Every player's client reacts, so the blast is heard wherever you are.
            Boom(car);

            // Non-owners stop here, after the sound.
            if (!net.IsOwner) return;

            // The velocity is replaced rather than added to, so the ball leaves at the same speed
            // however it arrived, and its leftover spin is cleared.
            car.sphereRigidbody.velocity = velocity;
            car.sphereRigidbody.angularVelocity = Vector3.zero;

            // Where the ball was inside the trigger when it fired.
            var fromMouth = transform.InverseTransformPoint(car.sphereRigidbody.position);
            Plugin.Log.LogInfo($"Cannon: fired {net.name} at {velocity.magnitude:F0} m/s "
                + $"({fromMouth.x:F2} m off centre, {fromMouth.z:F2} m along the trigger, sphere radius {car.SphereRadius:F2})");
            }
            catch (Exception e) { Guard.Report("Cannon", e); }
        }

        private void Boom(Player.SphereCarController car)
        {
            // There is no sound if the car has no effects or no clip; the death clip collection
            // serves as the blast.
            var clip = car.effects ? car.effects.deathAudioClipCollection : null;
            if (clip)
                SplitScreenAudioManager.PlayClipAtPoint(transform.position, clip, 1f, 0.7f);
        }
    }
}
