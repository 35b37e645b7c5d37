using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// How a KitMover animates.
    /// </summary>
    public enum KitMoverMode
    {
        /// <summary>Moves back and forth forever: <see cref="KitMover.moveBy"/> from the start pose, there and back over <see cref="KitMover.period"/> seconds, with both extremes held for <see cref="KitMover.hold"/> of each half cycle.</summary>
        PingPong,
        /// <summary>Turns about <see cref="KitMover.rotateBy"/> (degrees per second) forever.</summary>
        Spin,
        /// <summary><see cref="KitMover.moveBy"/>/<see cref="KitMover.rotateBy"/> reached over <see cref="KitMover.duration"/> seconds, <see cref="KitMover.startAfter"/> after the start of each race.</summary>
        OnceAfter,
        /// <summary>Loops, with <see cref="KitMover.hold"/> of the period spent waiting at the far end.</summary>
        Loop,
    }

    /// <summary>
    /// A moving piece: once its race starts it follows its mode - PingPong, Spin, Loop, or a
    /// one-off move/turn OnceAfter <see cref="KitMover.startAfter"/> seconds into the
    /// race.
    /// </summary>
    public class KitMover : MonoBehaviour
    {
        /// <summary>
        /// Each field below is read only by the modes its tooltip names; others are ignored.
        /// </summary>
        public KitMoverMode mode;

        [Tooltip("PingPong: seconds for a whole cycle, there and back.")]
        public float period = 8f;

        /// <summary>
        /// Along the parent's axes, so rotating the parent changes the path; rotateBy uses the
        /// object's own axes instead.
        /// </summary>
        [Tooltip("PingPong / OnceAfter: offset reached at the far end, in metres along the parent's axes.")]
        public Vector3 moveBy;

        /// <summary>
        /// Read as an end pose in PingPong and OnceAfter but as degrees per second in Spin, so
        /// switching mode changes its meaning.
        /// </summary>
        [Tooltip("PingPong / OnceAfter: rotation reached at the far end (degrees about this object's own axes). Spin: degrees per second.")]
        public Vector3 rotateBy;

        /// <summary>
        /// Example: period 8 and hold 0.4 give 4 s half cycles with 1.6 s held at each end; keep it
        /// at 0.9 or below.
        /// </summary>
        [Tooltip("PingPong: share of each half cycle spent waiting at the end (0 to 0.9). Loop: share of the period spent waiting at the far end.")]
        public float hold = 0.4f;

        [Tooltip("PingPong / Spin / Loop: offset in the cycle (0 to 1), to stagger several movers.")]
        public float phase;

        /// <summary>
        /// Counts from the start of each race, so the move happens again in every race of a match.
        /// </summary>
        [Tooltip("OnceAfter: seconds after the start of each race when it starts moving.")]
        public float startAfter = 40f;

        [Tooltip("OnceAfter: seconds the move takes.")]
        public float duration = 3f;

        /// <summary>
        /// Reserves the whole swept volume, not only the rest pose.
        /// </summary>
        [Tooltip("Keep traps off the space it sweeps (a no-trap box like the start's).")]
        public bool noTraps = true;
    }
}
