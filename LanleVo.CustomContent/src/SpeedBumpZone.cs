/*
 * Bounces a locally owned car upward when it enters the trigger fast enough, once per cooldown per
 * car. Only horizontal speed counts. A fast enough car keeps a share of that speed and gets a
 * fixed upward speed, and a trigger channel fires if one is set.
 */
using System.Collections.Generic;
using Obstacles;
using Player;
using UnityEngine;

namespace LanleVo.CustomContent;

internal sealed class SpeedBumpZone : MonoBehaviour
{
    public float minSpeed = 20f;
    public float up = 22f;
    public float keep = 0.9f;
    public float cooldown = 1f;
    public int channel = -1;

    private readonly Dictionary<SphereCarController, float> _last = new();
    private Obstacle _obstacle;

    private void Start() => _obstacle = GetComponentInParent<Obstacle>();

    private void OnTriggerEnter(Collider other)
    {
        if (!CarLookup.IsPlaced(_obstacle) || !CarLookup.TryGetOwnedCar(other, out _, out var car)) return;
        if (_last.TryGetValue(car, out var last) && Time.time - last < cooldown) return;

        var body = car.sphereRigidbody;
        var flat = Vector3.ProjectOnPlane(body.velocity, Vector3.up);
        // A slow car is not recorded, so it can trigger again right away.
        if (flat.magnitude < minSpeed) return;

        _last[car] = Time.time;
        // Any vertical speed is replaced: 30 m/s flat becomes 27 m/s flat plus 22 m/s up.
        body.velocity = flat * keep + Vector3.up * up;
        if (channel >= 0 && _obstacle) TriggerBus.Fire(_obstacle, channel);
    }
}
