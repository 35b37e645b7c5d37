/*
 * Builds a custom obstacle's visible and physical parts from a data description and attaches them
 * under an existing game obstacle. Build walks the node list in order and creates one object per
 * node, plus optional pivot objects for animation or triggered motion. Meshes, colliders, zone
 * behaviours and helper components go on the innermost pivot, and later nodes can hang off it.
 * Mesh and zone materials are looked up through MaterialLibrary, whose Collect must run before
 * lookups can find anything, since Resolve only reads the name table Collect fills. The data
 * classes at the end hold the settings that Build reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Obstacles;
using UnityEngine;
using UnityEngine.Rendering;
using World;

namespace LanleVo.CustomContent
{
    /// <summary>
    /// Static helper with no state of its own; each Build call creates a fresh object tree under
    /// the given obstacle.
    /// </summary>
    internal static class DataObstacleBuilder
    {
        /// <summary>
        /// Creates the holder, then one object per entry in data.nodes, then replaces the
        /// obstacle's forbidden-zone check points. A node's parent index must point to an earlier
        /// node, so a node list in parent-before-child order is what lets nesting work.
        /// </summary>
        internal static void Build(string id, ObstacleData data, Obstacle obstacle, CarrierParts carrier)
        {
            var holder = new GameObject($"CustomContent_{id}");
            // The holder stays inactive while components are added and fields set, so their
            // startup callbacks run only once the whole tree is configured, at the end of Build.
            holder.SetActive(false);
            // The holder and every node start on the carrier's solid layer; only nodes with a
            // trigger collider are moved to the trigger layer below.
            holder.layer = carrier.SolidLayer;
            holder.transform.SetParent(obstacle.transform, false);
            // The holder's scale comes from VisualSwap.ToLocal applied to a unit vector, so node
            // positions and scales are given in the space that this conversion sets up.
            holder.transform.localScale = VisualSwap.ToLocal(Vector3.one, carrier);

            // NameToLayer returns -1 when no layer has this name, and in that case the carrier's
            // own trigger layer is used instead.
            var triggerLayer = LayerMask.NameToLayer("Obstacle");
            if (triggerLayer < 0) triggerLayer = carrier.TriggerLayer;

            // Indexed like data.nodes, so a node's parent index can look up the transform already
            // built for that earlier node.
            var transforms = new Transform[data.nodes.Count];
            for (var i = 0; i < data.nodes.Count; i++)
            {
                var spec = data.nodes[i];
                var go = new GameObject(spec.name ?? $"Node{i}");
                go.layer = carrier.SolidLayer;
                // Only an index below i is used, because later slots are still unfilled. For nodes
                // A (parent -1), B (parent 0) and C (parent 5), B goes under A, and C goes under
                // the holder because 5 is not below 2.
                var parent = spec.parent >= 0 && spec.parent < i ? transforms[spec.parent] : holder.transform;
                go.transform.SetParent(parent, false);
                go.transform.localPosition = ToVector(spec.pos, Vector3.zero);
                go.transform.localRotation = ToQuaternion(spec.rot);
                go.transform.localScale = ToVector(spec.scale, Vector3.one);

                // aim ends up as the deepest object made for this node: the node itself, its
                // animation pivot, or a motion pivot nested below that pivot when both are given.
                var aim = go.transform;
                if (spec.anim != null) aim = AddAnimator(go, spec.anim);
                // The motion pivot is created under the animation pivot when one exists, so the
                // triggered motion is applied on top of the looping animation.
                if (spec.motion != null) aim = AddMotion(aim.gameObject, spec.motion);
                if (spec.timed != null)
                {
                    var timed = aim.gameObject.AddComponent<TimedActive>();
                    timed.speed = spec.timed.speed;
                    timed.start = spec.timed.start;
                    timed.end = spec.timed.end;
                }
                if (spec.effect != null)
                {
                    var effect = aim.gameObject.AddComponent<BurstEffect>();
                    effect.channel = spec.effect.channel;
                    effect.kind = spec.effect.kind == "teleport" ? BurstEffect.Kind.Teleport : BurstEffect.Kind.Shock;
                    effect.consume = spec.effect.consume;
                }
                if (spec.crumble != null)
                {
                    var crumble = aim.gameObject.AddComponent<Crumble>();
                    crumble.channel = spec.crumble.channel;
                    crumble.minSpeed = spec.crumble.minSpeed;
                    crumble.speed = spec.crumble.speed;
                    crumble.stagger = spec.crumble.stagger;
                    crumble.settleTime = spec.crumble.settleTime;
                }
                // Children are attached to aim rather than the node, so they follow this node's
                // animation and motion as well as its own transform.
                transforms[i] = aim;

                // Mesh and collider sit on the pivot, so what is drawn and what collides move
                // together with the animation.
                if (spec.mesh != null) AddMesh(aim.gameObject, spec.mesh, carrier.Material);
                if (spec.collider != null)
                {
                    var collider = AddCollider(aim.gameObject, spec.collider);
                    // Only the object that holds the collider has its layer changed, so its
                    // children and parent keep the solid layer.
                    aim.gameObject.layer = spec.collider.trigger ? triggerLayer : carrier.SolidLayer;
                    // A zone is only built when the node also has a collider; zone data on a node
                    // without one is ignored.
                    if (spec.zone != null) AddZone(aim.gameObject, collider, spec.zone, obstacle);
                }
            }

            // When the list is null or empty, the obstacle keeps whatever check points it already
            // had.
            if (data.forbiddenPoints != null && data.forbiddenPoints.Length > 0)
            {
                var points = new Vector3[data.forbiddenPoints.Length];
                for (var i = 0; i < points.Length; i++)
                    points[i] = VisualSwap.ToLocal(ToVector(data.forbiddenPoints[i], Vector3.zero), carrier);
                obstacle.pointsToCheckForbiddenZones = points;
            }
            // Activation comes last so that the startup callbacks see the finished tree, including
            // the replaced forbidden-zone points.
            holder.SetActive(true);
        }

        /// <summary>
        /// Adds a child pivot that holds the looping animation component and returns the pivot.
        /// Anything attached to the returned transform moves with the animation.
        /// </summary>
        private static Transform AddAnimator(GameObject node, AnimData anim)
        {
            var pivot = new GameObject($"{node.name}_Pivot");
            pivot.layer = node.layer;
            pivot.transform.SetParent(node.transform, false);
            // Only "scale" and "position" are matched; any other type, including null, gives a
            // rotation animator.
            NetworkAnimatedTransformation animator = anim.type switch
            {
                "scale" => pivot.AddComponent<NetworkAnimatedScale>(),
                "position" => pivot.AddComponent<NetworkAnimatedPosition>(),
                _ => pivot.AddComponent<NetworkAnimatedRotation>()
            };
            animator.target = pivot.transform;
            animator.min = ToVector(anim.min, Vector3.zero);
            // The default max matches the default resting value for the kind: a unit vector for
            // scale and zero for position or rotation.
            animator.max = ToVector(anim.max, anim.type == "scale" ? Vector3.one : Vector3.zero);
            animator.speed = anim.speed;
            animator.easing = ToCurve(anim);
            // Resting values follow the animation kind. Rotation rests at min, scale rests at min,
            // and the other resting field keeps its neutral value of zero rotation or unit scale.
            animator.restingRotation = animator is NetworkAnimatedRotation ? animator.min : Vector3.zero;
            animator.restingScale = anim.type == "scale" ? animator.min : Vector3.one;
            animator.previewStepsNumber = 0;
            return pivot.transform;
        }

        /// <summary>
        /// Adds a child pivot with a TriggeredMotion component that is driven by a channel, copies
        /// the timing fields from the data, and returns the pivot.
        /// </summary>
        private static Transform AddMotion(GameObject node, MotionData data)
        {
            var pivot = new GameObject($"{node.name}_Motion");
            pivot.layer = node.layer;
            pivot.transform.SetParent(node.transform, false);
            var motion = pivot.AddComponent<TriggeredMotion>();
            motion.channel = data.channel;
            motion.kind = data.type switch
            {
                "position" => TriggeredMotion.Kind.Position,
                "scale" => TriggeredMotion.Kind.Scale,
                _ => TriggeredMotion.Kind.Rotation
            };
            // When rest or active is missing or shorter than three numbers, a scale motion falls
            // back to a unit vector so the object keeps its size, and the other kinds fall back to
            // zero.
            var fallback = motion.kind == TriggeredMotion.Kind.Scale ? Vector3.one : Vector3.zero;
            motion.rest = ToVector(data.rest, fallback);
            motion.active = ToVector(data.active, fallback);
            motion.startDelay = data.startDelay;
            motion.inTime = data.inTime;
            motion.holdTime = data.holdTime;
            motion.outTime = data.outTime;
            motion.cooldown = data.cooldown;
            motion.arm = data.arm;
            return pivot.transform;
        }

        /// <summary>
        /// Builds the easing curve from the data's rows of numbers, where each row is one keyframe.
        /// </summary>
        private static AnimationCurve ToCurve(AnimData anim)
        {
            var keys = new List<Keyframe>();
            // A row with at least four numbers is read as time, value, in-tangent and out-tangent.
            // A shorter row uses only its first two numbers, so the tangents are left to
            // Keyframe's defaults.
            if (anim.curve != null && anim.curve.Length > 0)
                foreach (var k in anim.curve)
                    keys.Add(k.Length >= 4 ? new Keyframe(k[0], k[1], k[2], k[3]) : new Keyframe(k[0], k[1]));
            else
            {
                // With no keys given, the curve is a straight line from (0,0) to (1,1) with slope
                // 1 at both ends, which is linear easing.
                keys.Add(new Keyframe(0f, 0f, 1f, 1f));
                keys.Add(new Keyframe(1f, 1f, 1f, 1f));
            }
            var curve = new AnimationCurve(keys.ToArray());
            // Both ends of the curve wrap the same way; only "pingpong" selects ping-pong, and
            // every other value, including null, loops.
            var wrap = anim.wrap == "pingpong" ? WrapMode.PingPong : WrapMode.Loop;
            curve.preWrapMode = wrap;
            curve.postWrapMode = wrap;
            return curve;
        }

        /// <summary>
        /// Builds a mesh from flat number arrays and adds a filter and renderer. Submesh materials
        /// are resolved by name, with the carrier's material as the fallback.
        /// </summary>
        private static void AddMesh(GameObject go, MeshData data, Material fallback)
        {
            var mesh = new Mesh { name = go.name };
            // Vertices are packed x,y,z triples, and integer division drops any leftover numbers.
            // For example, 10 floats give 3 vertices and the last float is ignored.
            var count = data.vertices.Length / 3;
            // 16-bit indices can address at most 65535 vertices, so larger meshes switch to 32-bit
            // indices before the triangles are set.
            if (count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            var vertices = new List<Vector3>(count);
            var normals = new List<Vector3>(count);
            for (var i = 0; i < count; i++)
            {
                vertices.Add(new Vector3(data.vertices[i * 3], data.vertices[i * 3 + 1], data.vertices[i * 3 + 2]));
                // Normals are used only if every vertex has one; a short array is ignored entirely
                // and normals are recalculated below.
                if (data.normals != null && data.normals.Length >= (i + 1) * 3)
                    normals.Add(new Vector3(data.normals[i * 3], data.normals[i * 3 + 1], data.normals[i * 3 + 2]));
            }
            mesh.SetVertices(vertices);
            // Given normals are applied only when there is exactly one per vertex.
            if (normals.Count == count) mesh.SetNormals(normals);
            mesh.subMeshCount = data.submeshes.Count;
            var materials = new Material[data.submeshes.Count];
            for (var i = 0; i < data.submeshes.Count; i++)
            {
                // Each submesh's triangles are index triples into the vertex list, and they are
                // stored in the submesh slot with the same index as the matching material.
                mesh.SetTriangles(data.submeshes[i].triangles.ToList(), i);
                materials[i] = MaterialLibrary.Resolve(data.submeshes[i].material, fallback);
            }
            // Recalculation runs after the triangles are set because it needs them; it applies
            // only when the given normals were not used.
            if (normals.Count != count) mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            // A single material goes into sharedMaterial; several go into the materials array, in
            // submesh order.
            if (materials.Length == 1) renderer.sharedMaterial = materials[0];
            else renderer.materials = materials;
        }

        /// <summary>
        /// Only "sphere" gives a sphere collider; any other type, including null, gives a box.
        /// Radius is read only for spheres and size only for boxes.
        /// </summary>
        private static Collider AddCollider(GameObject go, ColliderData data)
        {
            Collider collider;
            if (data.type == "sphere")
            {
                var sphere = go.AddComponent<SphereCollider>();
                sphere.center = ToVector(data.center, Vector3.zero);
                sphere.radius = data.radius;
                collider = sphere;
            }
            else
            {
                var box = go.AddComponent<BoxCollider>();
                box.center = ToVector(data.center, Vector3.zero);
                box.size = ToVector(data.size, Vector3.one);
                collider = box;
            }
            // This flag decides whether Build also moves the object to the trigger layer.
            collider.isTrigger = data.trigger;
            return collider;
        }

        /// <summary>
        /// Adds one zone behaviour chosen by type and copies over the fields that this behaviour
        /// reads from the shared ZoneData. An unknown type only logs a warning.
        /// </summary>
        private static void AddZone(GameObject go, Collider collider, ZoneData zone, Obstacle obstacle)
        {
            switch (zone.type)
            {
                case "kill":
                    var kill = go.AddComponent<KillZone>();
                    kill.parent = obstacle;
                    // With no positive minimum speed, the kill threshold and axis keep the
                    // component's defaults; when one is set, the axis is "right", "forward", or up
                    // for anything else.
                    if (zone.minSpeed > 0f)
                    {
                        kill.alignedVelocityToKill = zone.minSpeed;
                        kill.alignedVelocityNormalType = zone.axis switch
                        {
                            "right" => KillZone.KillZoneNormalType.Right,
                            "forward" => KillZone.KillZoneNormalType.Forward,
                            _ => KillZone.KillZoneNormalType.Up
                        };
                    }
                    break;
                case "bounce":
                    var bounce = go.AddComponent<BounceZone>();
                    bounce.bounceFactor = zone.factor;
                    // Only these three modes change the bounce flags. Any other mode, including
                    // the default "radial", leaves the component's own normal settings in place.
                    switch (zone.mode)
                    {
                        case "collision":
                            bounce.useCollisionNormal = true;
                            break;
                        case "custom":
                            bounce.useCustomNormal = true;
                            // The custom normal is normalized, so only its direction matters, and
                            // it falls back to straight up when missing.
                            bounce.customNormal = ToVector(zone.normal, Vector3.up).normalized;
                            bounce.counterNegativeVelocity = true;
                            break;
                        case "velocity":
                            bounce.useCustomNormal = true;
                            // The same velocity vector is used twice: normalized as the bounce
                            // normal and at full length as the bounce velocity. For example,
                            // (0,10,0) gives the normal (0,1,0) and a velocity of 10 upward.
                            bounce.customNormal = ToVector(zone.velocity, Vector3.up).normalized;
                            bounce.useCustomVelocity = true;
                            bounce.customBounceVelocity = ToVector(zone.velocity, Vector3.up);
                            bounce.counterNegativeVelocity = true;
                            break;
                    }
                    break;
                case "accel":
                    var accel = go.AddComponent<AccelerationZone>();
                    // The cast gives null for a sphere collider. The component is still added, and
                    // a warning is logged.
                    accel.trigger = collider as BoxCollider;
                    accel.acceleration = zone.acceleration;
                    accel.velocityOnEnter = zone.velocityOnEnter;
                    accel.setVelocityOnEnter = zone.setVelocity;
                    if (!accel.trigger) Plugin.Log.LogWarning($"DataObstacle: accel zone on {go.name} needs a box collider");
                    break;
                case "slow":
                    var slow = go.AddComponent<SlowDownZone>();
                    slow.slowDownFactor = zone.slowFactor;
                    slow.stopCompletelyOnEnter = zone.stop;
                    break;
                case "push":
                    var push = go.AddComponent<PushZone>();
                    push.speed = zone.pushSpeed;
                    push.up = zone.pushUp;
                    break;
                case "launch":
                    var launch = go.AddComponent<LaunchZone>();
                    launch.localVelocity = ToVector(zone.velocity, new Vector3(0f, 20f, 0f));
                    launch.setVelocity = zone.setVelocity;
                    launch.delay = zone.delay;
                    launch.cooldown = zone.cooldown;
                    launch.channel = zone.channel;
                    break;
                case "plate":
                    var plate = go.AddComponent<TriggerPlate>();
                    plate.channel = zone.channel;
                    plate.cooldown = zone.cooldown;
                    break;
                case "toilet":
                    var toilet = go.AddComponent<ToiletZone>();
                    toilet.delay = zone.delay;
                    toilet.channel = zone.channel;
                    break;
                case "gravity":
                    var shape = go.AddComponent<LowGravityShape>();
                    // As with acceleration, a sphere collider leaves the area null, but no warning
                    // is logged here.
                    shape.area = collider as BoxCollider;
                    shape.factor = zone.gravityFactor;
                    break;
                case "spawn":
                    var spawn = go.AddComponent<SpawnZone>();
                    spawn.cooldown = zone.cooldown;
                    spawn.channel = zone.channel;
                    break;
                case "slingshot":
                    var slingshot = go.AddComponent<SlingshotZone>();
                    // Missing anchors fall back to the component's current values, so the
                    // component's defaults stay in place.
                    slingshot.leftAnchor = ToVector(zone.anchorLeft, slingshot.leftAnchor);
                    slingshot.rightAnchor = ToVector(zone.anchorRight, slingshot.rightAnchor);
                    slingshot.halfWidth = zone.halfWidth;
                    slingshot.maxStretch = zone.maxStretch;
                    slingshot.spring = zone.spring;
                    slingshot.launchBase = zone.launchBase;
                    slingshot.launchPerMetre = zone.launchPerMetre;
                    slingshot.launchUp = zone.launchUp;
                    slingshot.rubberMaterial = MaterialLibrary.Resolve(zone.rubber, null);
                    slingshot.pouchMaterial = MaterialLibrary.Resolve(zone.pouch, null);
                    break;
                case "oil":
                    // A null tint is passed to ParseHex as an empty string, which produces
                    // ParseHex's fixed fallback colour.
                    go.AddComponent<SurfaceInfo>().surface = OilSurface.Get(zone.grip, zone.steer, zone.engine, MaterialLibrary.ParseHex(zone.tint ?? ""));
                    break;
                case "splash":
                    var splash = go.AddComponent<OilSplash>();
                    splash.oil = MaterialLibrary.Resolve(zone.colorA, null);
                    splash.shine = MaterialLibrary.Resolve(zone.colorB, null);
                    splash.surfaceHeight = zone.surfaceHeight;
                    break;
                case "vacuum":
                    var vacuum = go.AddComponent<VacuumZone>();
                    vacuum.mouth = ToVector(zone.mouth, Vector3.zero);
                    vacuum.pull = zone.pull;
                    vacuum.pullSpeedFar = zone.pullSpeedFar;
                    vacuum.pullSpeed = zone.pullSpeed;
                    vacuum.reach = zone.reach;
                    vacuum.catchDistance = zone.catchDistance;
                    vacuum.escapeDistance = zone.escapeDistance;
                    vacuum.escapeFactor = zone.escapeFactor;
                    vacuum.holdTime = zone.holdTime;
                    vacuum.localVelocity = ToVector(zone.velocity, vacuum.localVelocity);
                    vacuum.cooldown = zone.cooldown;
                    vacuum.channel = zone.channel;
                    break;
                case "wind":
                    var wind = go.AddComponent<WindTunnelZone>();
                    wind.localDirection = ToVector(zone.direction, Vector3.forward);
                    wind.wind = zone.wind;
                    wind.passSpeed = zone.passSpeed;
                    break;
                case "speedbump":
                    var bump = go.AddComponent<SpeedBumpZone>();
                    // A minimum speed of zero or less keeps the component's own default threshold.
                    bump.minSpeed = zone.minSpeed > 0f ? zone.minSpeed : bump.minSpeed;
                    bump.up = zone.up;
                    bump.keep = zone.keep;
                    bump.cooldown = zone.cooldown;
                    bump.channel = zone.channel;
                    break;
                case "grow":
                    var grow = go.AddComponent<GrowZone>();
                    grow.scale = zone.growScale;
                    grow.duration = zone.duration;
                    break;
                // No component is added for an unrecognised type, so the collider stays a plain
                // collider.
                default:
                    Plugin.Log.LogWarning($"DataObstacle: unknown zone type '{zone.type}' on {go.name}");
                    break;
            }
        }

        /// <summary>
        /// Turns a number array into a vector, using only the first three entries; a null or
        /// shorter array gives the fallback.
        /// </summary>
        private static Vector3 ToVector(float[] v, Vector3 fallback)
        {
            if (v == null || v.Length < 3) return fallback;
            return new Vector3(v[0], v[1], v[2]);
        }

        /// <summary>
        /// Entries are taken in x,y,z,w order and passed to the Quaternion constructor as they are.
        /// A null array or one with fewer than four entries gives no rotation.
        /// </summary>
        private static Quaternion ToQuaternion(float[] q)
        {
            if (q == null || q.Length < 4) return Quaternion.identity;
            return new Quaternion(q[0], q[1], q[2], q[3]);
        }
    }

    // Vanilla materials keyed by name, plus two colour sets made on demand:
    //  - toon:<hex> - a copy of the toon material in that colour
    //  - glow:<hex> - a copy of the checkpoint outline material in that colour
    internal static class MaterialLibrary
    {
        /// <summary>
        /// Names of materials that must already be in the vanilla table; these serve as templates
        /// for the colour copies.
        /// </summary>
        private const string ToonBase = "ToonWhite";
        private const string GlowBase = "CheckPointOutline";

        /// <summary>
        /// Filled only by Collect; the first material seen with a given name is the one kept.
        /// </summary>
        private static readonly Dictionary<string, Material> Vanilla = new Dictionary<string, Material>();
        /// <summary>
        /// Caches of the colour copies, keyed by exact colour, so each colour is copied from its
        /// template at most once.
        /// </summary>
        private static readonly Dictionary<Color32, Material> Toon = new Dictionary<Color32, Material>();
        private static readonly Dictionary<Color32, Material> Glow = new Dictionary<Color32, Material>();

        /// <summary>
        /// Reads every renderer in each catalogue prefab, including inactive children, and records
        /// the materials by name. Entries that are null or have no prefab are skipped.
        /// </summary>
        internal static void Collect(ObstacleDescription[] catalog)
        {
            foreach (var description in catalog)
            {
                if (!description || !description.prefab) continue;
                foreach (var renderer in description.prefab.GetComponentsInChildren<MeshRenderer>(true))
                    foreach (var material in renderer.sharedMaterials)
                        if (material && !Vanilla.ContainsKey(material.name)) Vanilla.Add(material.name, material);
            }
            Plugin.Log.LogInfo($"Materials: collected {Vanilla.Count} vanilla materials");
        }

        /// <summary>
        /// Maps a material spec to a material. Null or empty gives the fallback, "toon:" and
        /// "glow:" build colour copies, three aliases map to fixed names, "mat:" is stripped, and
        /// any other text is used as a name directly.
        /// </summary>
        internal static Material Resolve(string spec, Material fallback)
        {
            if (string.IsNullOrEmpty(spec)) return fallback;
            // The prefix checks run before the alias and name lookup, so a spec such as "toon:..."
            // is never looked up as a material name.
            if (spec.StartsWith("toon:")) return GetToon(ParseHex(spec.Substring(5)), fallback);
            if (spec.StartsWith("glow:")) return GetGlow(ParseHex(spec.Substring(5)), fallback);
            var name = spec switch
            {
                "primary" => "PlayerPrimaryColor",
                "secondary" => "PlayerSecondaryColor",
                "pattern" => "PlayerColorsPattern",
                _ => spec.StartsWith("mat:") ? spec.Substring(4) : spec
            };
            // A name that Collect never recorded logs a warning and returns the caller's fallback,
            // which can be null for zone materials.
            if (Vanilla.TryGetValue(name, out var material)) return material;
            Plugin.Log.LogWarning($"Materials: no vanilla material '{name}', using the carrier's");
            return fallback;
        }

        /// <summary>
        /// Returns the cached toon copy for this colour, or makes one from the template. The copy
        /// keeps the template's name and is flagged so that unloading unused assets does not remove
        /// it.
        /// </summary>
        private static Material GetToon(Color32 color, Material fallback)
        {
            if (Toon.TryGetValue(color, out var cached)) return cached;
            // When the template is missing, the fallback is returned and nothing is cached, so a
            // later call tries the template again.
            if (!Vanilla.TryGetValue(ToonBase, out var template)) return fallback;
            var material = new Material(template) { name = template.name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            material.SetColor("_Color", color);
            Toon.Add(color, material);
            return material;
        }

        /// <summary>
        /// Like GetToon, but the copy is made from the glow template and is named to tell it apart.
        /// </summary>
        private static Material GetGlow(Color32 color, Material fallback)
        {
            if (Glow.TryGetValue(color, out var cached)) return cached;
            // Without the glow template, the same colour is produced as a toon copy instead.
            if (!Vanilla.TryGetValue(GlowBase, out var template)) return GetToon(color, fallback);
            var material = new Material(template) { name = "CustomContent_Glow", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // The colour is written under both property names, so it takes effect whichever of the
            // two the template's shader reads.
            material.SetColor("_BaseColor", color);
            material.SetColor("_Color", color);
            Glow.Add(color, material);
            return material;
        }

        /// <summary>
        /// Reads a six-digit RGB hex string into an opaque colour. Extra digits are ignored, so an
        /// alpha pair after the first six digits has no effect.
        /// </summary>
        internal static Color32 ParseHex(string hex)
        {
            // Strips every leading '#', so "##1A2B3C" reads the same as "1A2B3C".
            hex = hex.TrimStart('#');
            // Text shorter than six characters, or whose first six are not valid hex, gives a
            // fixed opaque fallback colour instead of throwing.
            if (hex.Length < 6 || !uint.TryParse(hex.Substring(0, 6), System.Globalization.NumberStyles.HexNumber,
                                                 System.Globalization.CultureInfo.InvariantCulture, out var value))
                return new Color32(255, 0, 255, 255);
            // Each byte is taken by shifting and truncating. For "1A2B3C", value is 0x1A2B3C;
            // shifting by 16 gives red 0x1A, shifting by 8 and truncating gives green 0x2B, and
            // truncating alone gives blue 0x3C.
            return new Color32((byte)(value >> 16), (byte)(value >> 8), (byte)value, 255);
        }
    }

    /// <summary>
    /// Settings for a whole obstacle. Build reads the node list and the forbidden points; each
    /// forbidden point is a three-number array converted the same way as the holder's scale.
    /// </summary>
    internal sealed class ObstacleData
    {
        public int version;
        public string name;
        public string description;
        public string rarity;
        public bool fullArt;
        public string partner;
        public bool partnerOnly;
        public string carrier;
        public bool keepCarrier;
        public string scatter;
        public int scatterCount = 10;
        public string surface;
        public float[][] forbiddenPoints;
        public List<NodeData> nodes = new List<NodeData>();
    }

    /// <summary>
    /// One object in the tree. Vectors are number arrays, and each optional part that is left null
    /// is simply not built.
    /// </summary>
    internal sealed class NodeData
    {
        public string name;
        public float[] pos;
        public float[] rot;
        public float[] scale;
        /// <summary>
        /// -1 puts the node directly under the holder; any index that is not below this node's own
        /// position does the same.
        /// </summary>
        public int parent = -1;
        public MeshData mesh;
        public ColliderData collider;
        public ZoneData zone;
        public AnimData anim;
        public MotionData motion;
        public TimedData timed;
        public CrumbleData crumble;
        public EffectData effect;
    }

    /// <summary>
    /// Only "teleport" selects the teleport kind; any other text gives the shock kind.
    /// </summary>
    internal sealed class EffectData
    {
        public string kind = "shock";
        public int channel;
        public bool consume;
    }

    /// <summary>
    /// Initializers supply the values used whenever a field is left unassigned.
    /// </summary>
    internal sealed class CrumbleData
    {
        public int channel = 9;
        public float minSpeed = 8f;
        public float speed = 12f;
        public float stagger;
        public float settleTime = 3f;
    }

    /// <summary>
    /// Type is matched like the animation type, where anything other than "position" or "scale"
    /// means rotation. Rest and active are three-number arrays.
    /// </summary>
    internal sealed class MotionData
    {
        public string type = "rotation";
        public int channel;
        public float[] rest;
        public float[] active;
        public float startDelay;
        public float inTime = 0.15f;
        public float holdTime = 1f;
        public float outTime = 0.8f;
        public float cooldown = 0.5f;
        public bool arm;
    }

    /// <summary>
    /// Timing values copied directly onto TimedActive.
    /// </summary>
    internal sealed class TimedData
    {
        public float start;
        public float speed = 0.2f;
        public float end = 0.5f;
    }

    /// <summary>
    /// Vertices and normals are flat x,y,z arrays; normals are used only when they cover every
    /// vertex.
    /// </summary>
    internal sealed class MeshData
    {
        public float[] vertices;
        public float[] normals;
        public List<SubmeshData> submeshes = new List<SubmeshData>();
    }

    /// <summary>
    /// Material is a spec string for MaterialLibrary.Resolve. Triangles are vertex index triples
    /// for this submesh.
    /// </summary>
    internal sealed class SubmeshData
    {
        public string material;
        public int[] triangles;
    }

    /// <summary>
    /// Center, and size for boxes, are three-number arrays; radius is read only for spheres.
    /// </summary>
    internal sealed class ColliderData
    {
        public string type;
        public float[] center;
        public float[] size;
        public float radius;
        public bool trigger;
    }

    /// <summary>
    /// One field set shared by all zone types. Each case in AddZone reads only its own subset, and
    /// colour fields hold MaterialLibrary spec strings.
    /// </summary>
    internal sealed class ZoneData
    {
        public string type;
        public float minSpeed;
        public string axis;
        public float[] normal;
        public float[] velocity;
        public bool setVelocity;
        public bool stop;
        public float delay;
        public float[] anchorLeft;
        public float[] anchorRight;
        public float[] mouth;
        public float[] direction;
        public float gravityFactor = 0.7f;
        public float pushSpeed = 18f;
        public float pushUp = 5f;
        /// <summary>
        /// This default does not match any bounce mode that AddZone handles, so bounce zones keep
        /// their own normal settings unless a mode is given.
        /// </summary>
        public string mode = "radial";
        public float factor = 1f;
        public float acceleration = 10f;
        public float velocityOnEnter = 30f;
        public float slowFactor = 0.25f;
        public float cooldown = 1f;
        /// <summary>
        /// Copied as is onto each zone component that has a channel field.
        /// </summary>
        public int channel = -1;
        public float growScale = 2.2f;
        public float duration = 8f;
        public float halfWidth = 1.9f;
        public float maxStretch = 7f;
        public float spring = 9f;
        public float launchBase = 14f;
        public float launchPerMetre = 5f;
        public float launchUp = 4f;
        public string rubber = "toon:#E3263F";
        public string pouch = "toon:#6B3E26";
        public float grip = 0.06f;
        public float steer = 0.35f;
        public float engine = 0.6f;
        public string tint = "#E9A93C";
        public string colorA = "toon:#E9A93C";
        public string colorB = "glow:#FFF4D6";
        public float surfaceHeight = 0.06f;
        public float pull = 22f;
        public float pullSpeedFar = 4f;
        public float pullSpeed = 12f;
        public float reach = 14f;
        public float catchDistance = 2.2f;
        public float escapeDistance = 2.4f;
        public float escapeFactor = 0.35f;
        public float holdTime = 0.9f;
        public float wind = 45f;
        public float passSpeed = 30f;
        public float up = 22f;
        public float keep = 0.9f;
    }

    /// <summary>
    /// Type picks the animator as in AddAnimator. Min and max are three-number arrays, curve rows
    /// are keyframes, and wrap is either "pingpong" or treated as loop.
    /// </summary>
    internal sealed class AnimData
    {
        public string type;
        public float[] min;
        public float[] max;
        public float[][] curve;
        public float speed = 1f;
        public string wrap = "loop";
    }
}
