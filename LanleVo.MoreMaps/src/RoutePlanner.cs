using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanleVo.MoreMaps;

/// The chain arithmetic, kept apart from project loading and spawning. It works out
/// which way each piece points and where it lands. It deals in positions only:
/// whatever picks the prefabs and builds the colliders needs Unity scene machinery
/// that this doesn't.
///
/// A chain is a list of pieces laid end to end. A "split" piece forks the stretch
/// into two paths that meet again at a merge piece. Either branch can hold any
/// number of pieces. Fork and merge are the same kind of model facing opposite
/// ways, so their yaws are solved from the geometry.
internal static class RoutePlanner
{
    /// The piece type for a gap. It has no road: the chain jumps 10 units ahead and
    /// drops by the piece's drop, spread over its count. It has no collider and no
    /// clone.
    internal const string Gap = "gap";

    public sealed class Placed
    {
        public int Index;
        public PieceData Data;
        public bool IsGap;
        public Vector3 Position;
        public float Yaw;
        public Vector3 Entry, EntryHeading, Exit, ExitHeading;
        public GameObject Clone;
        public GameObject Collision;

        /// A cannon: two straight pieces laid one after the other, held in Parts.
        public bool IsCannon;

        public List<Part> Parts;

        /// The road's own curve where it has one. For a segment, this is its path
        /// turned onto the chain. For a fork, it is the bezier out to the left
        /// branch. For a merge, it is the bezier in from the left branch.
        public Vector3[] Path;

        /// A fork's or merge's second curve, the one to or from the right branch:
        /// 13 bezier points in world positions.
        public Vector3[] Path2;

        /// Everything this placement owns and can spawn: its clone, its collider,
        /// its parts' clones and colliders, and anything in Extra.
        public IEnumerable<GameObject> Objects()
        {
            if (Clone) yield return Clone;
            if (Collision) yield return Collision;
            if (Parts != null)
                foreach (var part in Parts)
                {
                    if (part.Clone) yield return part.Clone;
                    if (part.Collision) yield return part.Collision;
                }
            foreach (var extra in Extra)
                if (extra) yield return extra;
        }

        /// Anything else this placement has spawned that should go when it goes.
        /// These objects are checked before being handed out, the same as Clone and
        /// Collision.
        public List<GameObject> Extra = new List<GameObject>();
    }

    public sealed class Part
    {
        public string Code;
        public string From;
        public bool Paint;
        public Vector3 Position;
        public float Yaw;
        public GameObject Clone;
        public GameObject Collision;
    }

    /// The whole plan is worked out in memory. A chain that can't be assembled
    /// therefore fails before a single object is spawned, and returns null with the
    /// reason in error.
    internal static List<Placed> Plan(RouteData route, Vector3 cursor, Vector3 heading, out string error)
    {
        var plan = new List<Placed>();
        var index = 0;
        error = PlanList(route.pieces, ref cursor, ref heading, plan, ref index);
        return error != null ? null : plan;
    }

    private static string PlanList(List<PieceData> pieces, ref Vector3 cursor,
                                   ref Vector3 heading, List<Placed> plan, ref int index)
    {
        foreach (var piece in pieces)
        foreach (var _ in Enumerable.Range(0, System.Math.Max(1, piece.count)))
        {
            Placed placed;
            if (piece.type == Gap)
            {
                placed = new Placed
                {
                    IsGap = true,
                    Entry = cursor, EntryHeading = heading,
                    Exit = RoadKit.Round(cursor + heading * 10f + Vector3.down * (piece.drop / System.Math.Max(1, piece.count))),
                    ExitHeading = heading,
                };
            }
            else
            {
                var segment = RoadKit.SegmentFor(piece.type);
                if (segment != null)
                    placed = PlaceSegment(segment, piece, cursor, heading);
                else if (piece.type == "Cannon")
                    placed = PlaceCannon(piece, cursor, heading);
                else if (piece.split != null)
                {
                    // The split adds its own placements to the plan and moves the cursor and
                    // heading itself. The code therefore continues past the shared Index, add and
                    // cursor update below, which would otherwise run a second time.
                    var error = PlanSplit(piece, ref cursor, ref heading, plan, ref index);
                    if (error != null) return error;
                    continue;
                }
                else
                {
                    var shape = RoadKit.Shape(piece.type);
                    if (shape == null) return $"unknown piece type '{piece.type}'";
                    placed = Place(shape, piece, cursor, heading);
                    if (piece.lanes > 1) placed.Parts = Lanes(placed, piece);
                }
            }
            // Indexes follow the order pieces are added to the plan. Inside a split, the fork
            // comes first, then every left-branch piece, then every right-branch piece, then the
            // merge.
            placed.Index = index++;
            placed.Data = piece;
            plan.Add(placed);
            // The next piece starts exactly at this exit. Any error in an exit or heading carries
            // on into every later piece.
            cursor = placed.Exit;
            heading = placed.ExitHeading;
        }
        return null;
    }

    /// A fork, its two branches and the merge that joins them again. The fork is
    /// turned to the heading. The left branch starts at the fork's left exit and the
    /// right branch at its right exit. The merge is then placed on the left branch's
    /// end, and the right branch must end where the merge's other entry lies.
    private static string PlanSplit(PieceData piece, ref Vector3 cursor, ref Vector3 heading,
                                    List<Placed> plan, ref int index)
    {
        var fork = RoadKit.Fork(piece.type);
        var merge = piece.merge != null ? RoadKit.Fork(piece.merge.type) : null;
        if (fork == null || merge == null || piece.split.Count != 2)
            return $"'{piece.type}': a split needs a fork piece, two paths and a merge fork piece";

        // The fork model's stem opens towards its local left. Subtracting that direction's yaw
        // turns the stem to face back along the heading, and snapping keeps the yaw to a quarter
        // turn.
        var forkYaw = RoadKit.Snap(RoadKit.Yaw(heading) - RoadKit.Yaw(RoadKit.ToWorld(0, Vector3.left)), 90f);
        // The stem is the model's origin offset by fork.Stem, so moving back by that offset puts
        // the fork's stem entry on the cursor.
        var stem = RoadKit.Round(cursor - RoadKit.ToWorld(forkYaw, fork.Stem));
        var leftExit = RoadKit.Round(stem + RoadKit.ToWorld(forkYaw, fork.Left));
        var rightExit = RoadKit.Round(stem + RoadKit.ToWorld(forkYaw, fork.Right));
        plan.Add(new Placed { Index = index++, Data = piece, Position = stem, Yaw = forkYaw,
            Entry = cursor, EntryHeading = heading, Exit = leftExit, ExitHeading = heading,
            Path = Junction(cursor, heading, leftExit),
            Path2 = Junction(cursor, heading, rightExit) });

        var end = leftExit;
        var endHeading = heading;
        // Each branch gets its own cursor and heading copies, so the two walks don't disturb each
        // other. The left branch is walked first.
        var error = PlanList(piece.split[0], ref end, ref endHeading, plan, ref index);
        if (error != null) return error;

        var other = rightExit;
        var otherHeading = heading;
        error = PlanList(piece.split[1], ref other, ref otherHeading, plan, ref index);
        if (error != null) return error;

        // Both paths must arrive facing the same way, to within about 8 degrees.
        if (Vector3.Dot(endHeading, otherHeading) < 0.99f)
            return $"split paths end facing different ways ({endHeading} vs {otherHeading})";
        // The merge is the fork model facing the other way. Its Right point is the one placed on
        // the left branch's end, and its Left point is where the right branch has to arrive.
        var mergeYaw = RoadKit.Snap(RoadKit.Yaw(endHeading) - RoadKit.Yaw(RoadKit.ToWorld(0, Vector3.right)), 90f);
        var mergeStem = RoadKit.Round(end - RoadKit.ToWorld(mergeYaw, merge.Right));
        var otherSide = RoadKit.Round(mergeStem + RoadKit.ToWorld(mergeYaw, merge.Left));
        // The two branch ends may differ by no more than 0.05 units. Positions are rounded, so a
        // small tolerance is all that is needed.
        if ((otherSide - other).magnitude > 0.05f)
            return $"split paths don't meet: the right path ends at {other:F1}, the merge needs {otherSide:F1} " +
                   $"(off by {other - otherSide:F1})";

        var exit = RoadKit.Round(mergeStem + RoadKit.ToWorld(mergeYaw, merge.Stem));
        // The merge's two curves are built backwards from its exit and then
        // reversed, so that each runs from a branch end to the exit.
        plan.Add(new Placed { Index = index++, Data = piece.merge, Position = mergeStem, Yaw = mergeYaw,
            Entry = end, EntryHeading = endHeading, Exit = exit, ExitHeading = endHeading,
            Path = Junction(exit, -endHeading, end).Reverse().ToArray(),
            Path2 = Junction(exit, -endHeading, other).Reverse().ToArray() });
        // After the split the chain goes on from the merge's exit, heading the way the left branch
        // arrived.
        cursor = exit;
        heading = endHeading;
        return null;
    }

    /// A cubic bezier of 13 points from stem to end. Its control points lie 15 units
    /// along the heading from the stem and 15 units back from the end, so the curve
    /// leaves and arrives along the heading.
    private static Vector3[] Junction(Vector3 stem, Vector3 heading, Vector3 end)
    {
        var p1 = stem + heading * 15f;
        var p2 = end - heading * 15f;
        // Twelve steps give the 13 points that Path and Path2 are documented to hold.
        const int steps = 12;
        var pts = new Vector3[steps + 1];
        for (var i = 0; i <= steps; i++)
        {
            var t = i / (float)steps;
            var u = 1 - t;
            // t = 0 gives stem and t = 1 gives end exactly, so a curve's ends match the
            // placement's entry and exits.
            pts[i] = u * u * u * stem + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * end;
        }
        return pts;
    }

    /// A shaped piece, entered at A, or at B for a right turn or an upward slope.
    /// It is turned so that its entry points back along the heading.
    private static Placed Place(PieceShape shape, PieceData piece, Vector3 cursor, Vector3 heading)
    {
        // Turns pick their entry by turn direction, and every other shape picks it by slope. A
        // right turn or an upward slope is the same model driven from B to A.
        bool fromB = RoadKit.IsTurn(piece.type) ? piece.turn == "right" : piece.slope == "up";
        var (c0, c1) = fromB ? (shape.B, shape.A) : (shape.A, shape.B);
        var (o0, o1) = fromB ? (shape.BOut, shape.AOut) : (shape.AOut, shape.BOut);
        // o0 points out of the piece at its entry, so -o0 is the direction of travel into it. The
        // yaw lines that direction up with the heading.
        var yaw = RoadKit.Snap(RoadKit.Yaw(heading) - RoadKit.Yaw(RoadKit.ToWorld(0f, -o0)), 90f);
        var position = RoadKit.Round(cursor - RoadKit.ToWorld(yaw, c0));
        return new Placed
        {
            Position = position,
            Yaw = yaw,
            Entry = cursor,
            EntryHeading = heading,
            Exit = RoadKit.Round(position + RoadKit.ToWorld(yaw, c1)),
            ExitHeading = Flat(RoadKit.ToWorld(yaw, o1)),
        };
    }

    /// The piece repeated sideways, 10 units apart and centred on the placement.
    /// Three lanes therefore sit at the offsets -10, 0 and +10 along the driver's
    /// right, and every part keeps the placement's own yaw.
    private static List<Part> Lanes(Placed p, PieceData piece)
    {
        var right = Vector3.Cross(Vector3.up, p.EntryHeading).normalized;
        var parts = new List<Part>();
        for (var lane = 0; lane < piece.lanes; lane++)
        {
            // Offsets are centred on the placement. Two lanes sit at -5 and +5. One lane sits at
            // 0.
            var offset = (lane - (piece.lanes - 1) / 2f) * 10f;
            parts.Add(new Part
            {
                Code = piece.type,
                From = piece.from,
                Paint = true,
                Position = RoadKit.Round(p.Position + right * offset),
                Yaw = p.Yaw,
            });
        }
        return parts;
    }

    /// A cannon is made of two straight pieces laid one after the other.
    private static Placed PlaceCannon(PieceData piece, Vector3 cursor, Vector3 heading)
    {
        // Both halves are the same straight shape, and the second starts where the first ends.
        var straight = new PieceData { type = "R001B101" };
        var shape = RoadKit.Shape(straight.type);
        var first = Place(shape, straight, cursor, heading);
        var second = Place(shape, straight, first.Exit, first.ExitHeading);
        return new Placed
        {
            IsCannon = true,
            Entry = cursor,
            EntryHeading = heading,
            Exit = second.Exit,
            ExitHeading = second.ExitHeading,
            Parts = new List<Part>
            {
                new Part { Code = straight.type, Paint = true, Position = first.Position, Yaw = first.Yaw },
                new Part { Code = straight.type, Paint = true, Position = second.Position, Yaw = second.Yaw },
            },
        };
    }

    /// A segment made of several donor parts, entered at A, or at B for a right
    /// turn. Its path and parts are turned about the entry point onto the chain.
    private static Placed PlaceSegment(Segment seg, PieceData piece, Vector3 cursor, Vector3 heading)
    {
        var right = piece.turn == "right";
        var (entry, entryOut) = right ? (seg.B, seg.BOut) : (seg.A, seg.AOut);
        var (exit, exitOut) = right ? (seg.A, seg.AOut) : (seg.B, seg.BOut);
        // When entered at B, the path is walked backwards, so it still runs from entry to exit.
        var path = right ? seg.Path.Reverse().ToArray() : seg.Path;
        var turn = RoadKit.Snap(RoadKit.Yaw(heading) - RoadKit.Yaw(-entryOut), 90f);
        var rotation = Quaternion.Euler(0f, turn, 0f);

        // The segment is turned about its own entry point, and that point is then moved onto the
        // cursor.
        Vector3 ToRoute(Vector3 v) => cursor + rotation * (v - entry);

        return new Placed
        {
            Entry = cursor,
            EntryHeading = heading,
            Exit = RoadKit.Round(ToRoute(exit)),
            ExitHeading = Flat(rotation * exitOut),
            Path = path.Select(ToRoute).ToArray(),
            Parts = seg.Parts.Select(part => new Part
            {
                Code = part.Item1,
                From = seg.Donor,
                Position = RoadKit.Round(ToRoute(part.Item2)),
                Yaw = ((part.Item3 + turn) % 360 + 360) % 360,
            }).ToList(),
        };
    }

    /// The point t of the way along a placement's road. It follows the placement's
    /// path where there is one. Otherwise it is a straight line, or a quadratic bend
    /// for a turn, with the height eased between the ends.
    internal static Vector3 CentreLine(Placed p, float t)
    {
        if (p.Path != null) return AlongPath(p.Path, t);
        Vector3 point;
        // Headings less than 60 degrees apart count as straight. Anything sharper is drawn as a
        // bend.
        if (Vector3.Dot(p.EntryHeading, p.ExitHeading) > 0.5f)
            point = Vector3.Lerp(p.Entry, p.Exit, t);
        else
        {
            // The bend's control point is the exit projected onto the entry line, the corner the
            // bend cuts across.
            var entryEnd = p.Entry + p.EntryHeading * Vector3.Dot(p.Exit - p.Entry, p.EntryHeading);
            var u = 1 - t;
            point = u * u * p.Entry + 2 * u * t * entryEnd + t * t * p.Exit;
        }
        // Height is eased with smoothstep, so the line meets each end level instead of at a slope.
        point.y = Mathf.Lerp(p.Entry.y, p.Exit.y, t * t * (3 - 2 * t));
        return point;
    }

    /// Every line this placement's road follows, the centre line first, then its
    /// second path if it has one.
    internal static IEnumerable<System.Func<float, Vector3>> Lines(Placed p)
    {
        yield return t => CentreLine(p, t);
        if (p.Path2 != null) yield return t => AlongPath(p.Path2, t);
    }

    /// Walks a path (piecewise-linear points) by arc length, stopping at the end.
    internal static Vector3 AlongPath(Vector3[] path, float t)
    {
        var total = 0f;
        for (var i = 1; i < path.Length; i++) total += (path[i] - path[i - 1]).magnitude;
        var remaining = Mathf.Clamp01(t) * total;
        for (var i = 1; i < path.Length; i++)
        {
            var segLen = (path[i] - path[i - 1]).magnitude;
            // The last segment takes whatever length float rounding leaves over. A zero-length
            // segment returns its start point instead of dividing by zero.
            if (remaining <= segLen || i == path.Length - 1)
                return Vector3.Lerp(path[i - 1], path[i], segLen > 0f ? Mathf.Clamp01(remaining / segLen) : 0f);
            remaining -= segLen;
        }
        return path[path.Length - 1];
    }

    /// A heading made level and snapped to the nearest quarter turn.
    internal static Vector3 Flat(Vector3 v)
    {
        v.y = 0;
        var yaw = RoadKit.Snap(RoadKit.Yaw(v), 90f);
        // Rounding removes float noise, so a quarter turn gives exact unit axes such as (1, 0, 0).
        return RoadKit.Round(Quaternion.Euler(0, yaw, 0) * Vector3.forward);
    }
}
