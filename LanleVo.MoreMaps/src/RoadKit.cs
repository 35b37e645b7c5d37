/*
 * Holds fixed road geometry keyed by piece code or segment name, plus helpers that place that
 * geometry in the world. Pieces and forks are looked up by the first four characters of a code, so
 * longer codes that share a prefix share a shape. Null, short or unknown codes give null. Named
 * segments are found case-insensitively and bundle parts with a yaw each, entry and exit frames
 * and a centreline path built by the arc helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanleVo.MoreMaps
{
    // A piece is two frames: where it is entered and where it leaves, each with its output
    // direction.
    internal static class RoadKit
    {
        /// <summary>
        /// Fork frames are keyed by the prefix that Fork looks up; only one fork is listed, so
        /// every other code gets null.
        /// </summary>
        private static readonly Dictionary<string, ForkShape> Forks = new Dictionary<string, ForkShape> {
            ["R078"] = new ForkShape { Stem = new Vector3(0, 5, 0), Left = new Vector3(-40, 25, 0), Right = new Vector3(-40, -15, 0) },
        };

        /// <summary>
        /// Substring(0, 4) drops the rest of the code, so R078 with any suffix finds the same fork;
        /// the length check stops Substring throwing on short codes.
        /// </summary>
        internal static ForkShape Fork(string code)
            => code != null && code.Length >= 4 && Forks.TryGetValue(code.Substring(0, 4), out var f) ? f : null;

        /// <summary>
        /// Entry A sits length units back along local -x with rise in local z, and exit B is at the
        /// origin. Straight(20, 5) gives A (-20, 5, 5) and B (0, 5, 0).
        /// </summary>
        private static PieceShape Straight(float length, float rise = 0)
            => new PieceShape { A = new Vector3(-length, 5, rise), AOut = Vector3.left, B = new Vector3(0, 5, 0), BOut = Vector3.right };
        /// <summary>
        /// Entry is at the origin facing +x, and the exit faces +y, 10 units per cell along y and
        /// 10*cells-5 back along x. Turn(3) puts B at (-25, 30, rise), and IsTurn relies on that
        /// up-facing exit.
        /// </summary>
        private static PieceShape Turn(int cells, float rise = 0)
            => new PieceShape { A = new Vector3(0, 5, 0), AOut = Vector3.right,
                B = new Vector3(-(10 * cells - 5), 10 * cells, rise), BOut = Vector3.up };

        // Ten points along an arc round a centre, the height eased from the centre's to endY
        private static Vector3[] Arc(Vector3 centre, float radius, float from, float to, float endY)
        {
            var parts = new List<Vector3>();
            // i runs 0 to 9 inclusive, so t spans 0 to 1 and both end angles become points.
            for (int i = 0; i <= 9; i++)
            {
                var t = i / 9f;
                var a = Mathf.Lerp(from, to, t) * Mathf.Deg2Rad;
                // The circle lies in the x-z plane with 0° along +x and 90° along +z. For centre
                // (-60,-4,-30) and radius 25, 90° lands at (-60, y, -5).
                var p = centre + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius;
                // Smoothstep easing starts at centre.y, so the centre's height doubles as the
                // start height; t = 0.5 lands halfway, and the slope is flat at both ends.
                p.y = Mathf.Lerp(centre.y, endY, t * t * (3 - 2 * t));
                parts.Add(p);
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Concatenates the paths in argument order without removing repeated points.
        /// </summary>
        private static Vector3[] Join(params Vector3[][] parts) => parts.SelectMany(p => p).ToArray();

        // A half circle round the centre in 10° steps, from the start to its mirror across the centre's z
        private static Vector3[] HairpinPath(Vector3 start, Vector3 centre, float radius)
        {
            var path = new List<Vector3> { start };
            // Nineteen points from 0° to 180°; each takes its height from centre.y, not from
            // start.
            for (int i = 0; i <= 18; i++)
            {
                var a = i * 10f * Mathf.Deg2Rad;
                // 0° sits at +radius in z and 90° at -radius in x. Start (-20,0,-25), centre
                // (-60,0,-55) and radius 30 give (-60,0,-25), then (-90,0,-55), then (-60,0,-85).
                path.Add(centre + new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a)) * radius);
            }
            // Mirroring start.z about centre.z closes the hairpin: -25 about -55 ends at
            // (-20,0,-85), 21 points in all.
            path.Add(new Vector3(start.x, start.y, 2 * centre.z - start.z));
            return path.ToArray();
        }

        internal static PieceShape Shape(string code)
            => code != null && code.Length >= 4 && Shapes.TryGetValue(code.Substring(0, 4), out var s) ? s : null;

        internal static bool IsTurn(string code)
        {
            var s = Shape(code);
            // Only Turn builds an up-facing exit; Straight exits face right, so straights and
            // unknown codes both return false.
            return s != null && s.BOut == Vector3.up;
        }

        /// <summary>
        /// Unity applies the X tilt before the yaw, so 270° turns local z (the rise) into world
        /// height and local y into world -z. For example, local (0,5,0) at yaw 0 lands at (0,0,-5).
        /// </summary>
        internal static Vector3 ToWorld(float yaw, Vector3 local) => Quaternion.Euler(270, yaw, 0) * local;

        /// <summary>
        /// Heading about the vertical, measured from +z toward +x. (1,0,0) gives 90, (0,0,-1) gives
        /// 180 and (-1,0,0) gives -90, so results need Snap to normalise.
        /// </summary>
        internal static float Yaw(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;

        /// <summary>
        /// Rounds to the nearest multiple of step, then wraps into [0, 360). The +360 undoes a
        /// negative remainder, so -100 becomes -90 and then 270.
        /// </summary>
        internal static float Snap(float degrees, float step = 90f)
            => (Mathf.Round(degrees / step) * step % 360f + 360f) % 360f;

        /// <summary>
        /// Rounds each component to two decimals, so 12.3456 becomes 12.35.
        /// </summary>
        internal static Vector3 Round(Vector3 v)
            => new Vector3(Mathf.Round(v.x * 100) / 100, Mathf.Round(v.y * 100) / 100, Mathf.Round(v.z * 100) / 100);

        /// <summary>
        /// Several codes share identical geometry; the second Straight argument is the rise, so
        /// R063 climbs 9 over a length of 20.
        /// </summary>
        private static readonly Dictionary<string, PieceShape> Shapes = new Dictionary<string, PieceShape> {
            ["R000"] = Straight(10),
            ["R001"] = Straight(10),
            ["R003"] = Straight(10, 2), ["R004"] = Straight(10, 5),
            ["R009"] = Straight(20, 4),
            ["R012"] = Straight(20, 5),
            ["R013"] = Straight(20, 5), ["R163"] = Straight(10), ["R063"] = Straight(20, 9),
            ["R064"] = Straight(20, 9),
            ["R017"] = Turn(1),
            ["R018"] = Turn(2), ["R021"] = Turn(3), ["R024"] = Turn(4),
            ["R019"] = Turn(2, 4), ["R020"] = Turn(2, 2),
            ["R022"] = Turn(3, 4), ["R026"] = Turn(4, 2),
            ["R052"] = Turn(2, -4), ["R053"] = Turn(2, -2),
            ["R067"] = Turn(3), ["R068"] = Turn(3), ["R069"] = Turn(4),
        };

        internal static Segment SegmentFor(string type)
            => type != null && Segments.TryGetValue(type, out var s) ? s : null;

        /// <summary>
        /// Each part is a piece code, a position and a yaw in degrees. In IceHairpin the first arc
        /// ends at (-85, 0.8, -30) and the second starts at (-85, 0.8, -50), leaving a straight run
        /// between them along z.
        /// </summary>
        private static readonly Dictionary<string, Segment> Segments = new Dictionary<string, Segment>(StringComparer.OrdinalIgnoreCase) {
            ["SandCanyon"] = new Segment { Donor = "Danibugne",
                Parts = new[] {
                    ("R114B101", new Vector3(-20, 0, -20),  0f),
                    ("R007B101", new Vector3(-30, 0, -20),   0f),
                    ("R007B101", new Vector3(-50, 0, -30), 180f),
                    ("R063B101", new Vector3(-40, 0, -15),   0f),
                    ("R064B101", new Vector3(-40, 0, -25),   0f),
                    ("R068B101", new Vector3(-60, 0, -25),   0f),
                    ("R069B101", new Vector3(-60, 0, -15),   0f),
                    ("R068B101", new Vector3(-90, 0, -55), 270f),
                    ("R069B101", new Vector3(-100,0, -55), 270f),
                    ("R063B101", new Vector3(-40, 0, -75),   0f),
                    ("R064B101", new Vector3(-40, 0, -85),   0f),
                    ("R007B101", new Vector3(-50, 0, -90), 180f),
                    ("R007B101", new Vector3(-30, 0, -80),   0f),
                    ("R114B101", new Vector3(-20, 0, -80),   0f)},
                A = new Vector3(-20, 0, -25), AOut = Vector3.right,
                B = new Vector3(-20, 0, -85), BOut = Vector3.right,
                Path  = HairpinPath(new Vector3(-20, 0, -25), new Vector3(-60, 0, -55), 30f), Walls = "Sand" },
            ["IceHairpin"] = new Segment { Donor = "Nice Ice",
                Parts = new[] {
                    ("R063B101", new Vector3(-40, -4,   0),    0f), ("R152B101", new Vector3(-60, -4,   0),    0f),
                    ("R016B020", new Vector3(-80,  0, -30),    0f), ("R016B020", new Vector3(-80,  0, -40),    0f),
                    ("R153B101", new Vector3(-90,  0, -50),  270f),
                    ("R064B101", new Vector3(-40, -4,  -70),   0f)},
                A = new Vector3(-40, -4,   -5), AOut = Vector3.right,
                B = new Vector3(-40, -4,  -75), BOut = Vector3.right,
                Path  = Join(new[] { new Vector3(-40, -4,  -5) },
                             Arc(new Vector3(-60, -4,  -30), 25,  90, 180,  0.8f),
                             Arc(new Vector3(-60,  0.8f, -50), 25, 180, 270, -4f),
                             new[] { new Vector3(-40, -4, -75) }),
                Road = "Ice" },
            ["Chute"] = new Segment { Donor = "Umbrellas",
                Parts = new[] {
                    ("R162B101", new Vector3(190, 55, -63),  180f),
                    ("R163B101", new Vector3(210, 55, -53),    0f),
                    ("R163B101", new Vector3(220, 55, -53),    0f),
                    ("R163B101", new Vector3(230, 55, -53),    0f),
                    ("R165B101", new Vector3(250, 50, -53),    0f),
                    ("R164B101", new Vector3(260, 45, -53),    0f),
                    ("R164B101", new Vector3(270, 40, -53),    0f),
                    ("R164B101", new Vector3(280, 35, -53),    0f),
                    ("R166B101", new Vector3(300, 30, -53),    0f),
                    ("R163B101", new Vector3(310, 30, -53),    0f),
                    ("R163B101", new Vector3(320, 30, -53),    0f),
                    ("R163B101", new Vector3(330, 30, -53),    0f),
                    ("R163B101", new Vector3(340, 30, -53),    0f)},
                A = new Vector3(190, 55, -58), AOut = Vector3.left,
                B = new Vector3(340, 30, -58), BOut = Vector3.right,
                Path = new[] {
                    new Vector3(190,55,-58), new Vector3(230,55,-58),
                    new Vector3(240,54,-58), new Vector3(250,50,-58),
                    new Vector3(260,45,-58), new Vector3(270,40,-58),
                    new Vector3(280,35,-58), new Vector3(290,31,-58),
                    new Vector3(300,30,-58), new Vector3(340,30,-58),
                },
                Walls = "Mud" },
        };
    }
}
