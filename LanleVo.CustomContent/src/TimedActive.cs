using Obstacles;
using UnityEngine;
using Utils;

namespace LanleVo.CustomContent;

/// <summary>
/// Enables the part's colliders only during a window of each cycle,
/// on the shared network clock and only while the obstacle is placed.
/// </summary>
internal sealed class TimedActive : MonoBehaviour
{
    public float speed = 0.2f;
    public float start;
    public float end = 0.5f;

    private Obstacle _obstacle;
    private Collider[] _colliders = new Collider[0];

    private void Start()
    {
        _obstacle = GetComponentInParent<Obstacle>();
        _colliders = GetComponentsInChildren<Collider>(true);
    }

    private void LateUpdate()
    {
        // Every client reads the same shared clock, so the on-window lines up on all machines.
        var t = TimeUtils.LocalTimeSec * speed * NetworkAnimatedParameter.GlobalSpeedFactor;
        // The cycle is the fractional part of t, in [0,1). With speed 0.2 one cycle lasts 5 s, and
        // the default window of 0 to 0.5 keeps colliders on for the first 2.5 s.
        var cycle = (float)(t - System.Math.Floor(t));
        var active = cycle >= start && cycle < end && CarLookup.IsPlaced(_obstacle);

        foreach (var col in _colliders)
        {
            // Colliders destroyed since Start are skipped.
            if (col) col.enabled = active;
        }
    }
}
