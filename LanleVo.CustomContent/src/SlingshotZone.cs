/*
 * Turns a trigger volume into a slingshot band for cars. OnTriggerStay watches each car's local z
 * and starts a grab when the car crosses the band's line near its middle. FixedUpdate measures how
 * far each grabbed car has pulled past the line and, for the owning client only, calls Pull, which
 * brakes the car and later fires it back. Cooldown times are set when a grab ends. Update redraws
 * two capsule strands and a pouch from the same grab data, and the pouch springs back to rest when
 * no car holds it.
 */
using System.Collections.Generic;
using Obstacles;
using Player;
using UnityEngine;

namespace LanleVo.CustomContent;

/// <summary>
/// Slingshot Bouncy: cars crossing the band's line stretch it along their direction
/// of travel; once they stop pulling, they are launched back the way they came. The
/// pull is physical (a force along the line) so hitting the back wall on the way is a real hazard.
/// </summary>
internal sealed class SlingshotZone : MonoBehaviour
{
    /// <summary>
    /// Anchors and the rest point derived from them are in this object's local space; the pouch
    /// sits at their midpoint when idle.
    /// </summary>
    public Vector3 leftAnchor = new Vector3(-2.2f, 0f, 0f);
    public Vector3 rightAnchor = new Vector3(2.2f, 0f, 0f);
    public float halfWidth = 1.9f;
    public float maxStretch = 7f;
    public float spring = 9f;
    public float damping = 1.5f;
    public float launchBase = 14f;
    public float launchPerMetre = 5f;
    public float launchUp = 4f;
    public float cooldown = 1.2f;
    public Material rubberMaterial;
    public Material pouchMaterial;

    private Vector3 Rest => (leftAnchor + rightAnchor) * 0.5f;

    /// <summary>
    /// Each car's local z from the previous trigger sample; a change of sign between two samples is
    /// how a crossing of the line is detected.
    /// </summary>
    private readonly Dictionary<SphereCarController, float> _lastZ = new();
    private readonly Dictionary<SphereCarController, Grab> _grabs = new();
    private readonly Dictionary<SphereCarController, float> _cooldownUntil = new();

    private sealed class Grab
    {
        public SphereCarController car;
        public Collider collider;
        public float sign;
        public float stretch;
        public float maxStretch;
    }

    private Obstacle _obstacle;
    private Transform _strandLeft, _strandRight, _pouch;
    private Vector3 _pouchLocal;
    private Vector3 _pouchVelocity;

    private void Start()
    {
        _obstacle = GetComponentInParent<Obstacle>();
        _strandLeft = MakePart("SlingStrandL", rubberMaterial);
        _strandRight = MakePart("SlingStrandR", rubberMaterial);
        _pouch = MakePart("SlingPouch", pouchMaterial);
        _pouch.localScale = new Vector3(1f, 1.1f, 0.45f);
        _pouchLocal = Rest;
        UpdateVisual();
    }

    private Transform MakePart(string partName, Material material)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        go.name = partName;
        // The parts are visual only; removing the collider keeps them from touching cars or this
        // trigger.
        Destroy(go.GetComponent<Collider>());
        go.layer = gameObject.layer;
        go.transform.SetParent(transform, false);
        if (material) go.GetComponent<MeshRenderer>().sharedMaterial = material;
        return go.transform;
    }

    private void OnTriggerStay(Collider other)
    {
        if (!CarLookup.IsPlaced(_obstacle)) return;
        if (!CarLookup.TryGetAnyCar(other, out var car)) return;
        // A car that is already held is measured in FixedUpdate, not here.
        if (_grabs.ContainsKey(car)) return;

        var local = transform.InverseTransformPoint(other.bounds.center);
        var had = _lastZ.TryGetValue(car, out var prev);
        _lastZ[car] = local.z;
        // The first sample only records z, and crossings outside the band's half width are ignored
        // while z is still recorded.
        if (!had || Mathf.Abs(local.x) > halfWidth) return;
        if (Mathf.Sign(prev) == Mathf.Sign(local.z)) return;
        if (_cooldownUntil.TryGetValue(car, out var ready) && Time.time < ready) return;

        // The sign follows the direction of travel, so a car entering from either side stretches
        // the band away from where it came from.
        _grabs[car] = new Grab { car = car, collider = other, sign = Mathf.Sign(local.z - prev) };
    }

    private void OnTriggerExit(Collider other)
    {
        if (!CarLookup.TryGetAnyCar(other, out var car)) return;
        _lastZ.Remove(car);
        _grabs.Remove(car);
    }

    private void FixedUpdate()
    {
        // Only the owner simulates its own car.
        List<SphereCarController> done = null;
        foreach (var grab in _grabs.Values)
        {
            // Ended grabs are collected and removed after the loop because the dictionary cannot
            // change while it is enumerated.
            if (!grab.car || !grab.collider) { (done ??= new()).Add(grab.car); continue; }
            var direction = transform.forward * grab.sign;
            var local = transform.InverseTransformPoint(grab.collider.bounds.center);
            // Stretch is the distance past this object's position along the travel direction, so
            // it is negative before the line.
            grab.stretch = Vector3.Dot(grab.collider.bounds.center - transform.position, direction);
            grab.maxStretch = Mathf.Max(grab.maxStretch, grab.stretch);

            // A car that drifts more than a metre beyond the band's width, or is pushed half a
            // metre back behind the line, is let go without a launch.
            if (Mathf.Abs(local.x) > halfWidth + 1f || grab.stretch < -0.5f)
            {
                (done ??= new()).Add(grab.car);
            }
            else if (grab.car.player && grab.car.player.IsOwner && Pull(grab, direction))
            {
                (done ??= new()).Add(grab.car);
            }
        }

        if (done == null) return;
        foreach (var car in done)
        {
            _grabs.Remove(car);
            if (car) _cooldownUntil[car] = Time.time + cooldown;
        }
    }

    private bool Pull(Grab grab, Vector3 direction)
    {
        var body = grab.car.sphereRigidbody;
        var along = Vector3.Dot(body.velocity, direction);
        var stretch = Mathf.Max(0f, grab.stretch);
        // This is an acceleration, so mass is ignored; at 3 m stretch and 4 m/s outward it is 9*3
        // + 1.5*4 = 33 m/s² back toward the line.
        body.AddForce(-direction * (spring * stretch + damping * Mathf.Max(0f, along)), ForceMode.Acceleration);

        // At full stretch the outward part of the velocity is removed, so the band cannot be
        // pulled any further.
        if (stretch >= maxStretch && along > 0f) body.velocity -= direction * along;

        // A launch needs a pull of more than 0.8 m at some point, and the car must have nearly
        // stopped moving outward.
        if (grab.maxStretch > 0.8f && along <= 0.25f)
        {
            // Launch speed uses the current stretch, not the peak: at 4 m it is 14 + 5*4 = 34 m/s
            // back along the line, plus 4 m/s upward.
            body.velocity = -direction * (launchBase + launchPerMetre * stretch) + Vector3.up * launchUp;
            return true;
        }
        return false;
    }

    private void Update()
    {
        UpdateVisual();
    }

    private void UpdateVisual()
    {
        if (!_pouch) return;
        Grab active = null;
        foreach (var grab in _grabs.Values)
        {
            // The visual follows the farthest-stretched valid grab.
            if (grab.car && grab.collider && (active == null || grab.stretch > active.stretch)) active = grab;
        }

        if (active != null)
        {
            var local = transform.InverseTransformPoint(active.collider.bounds.center);
            var stretch = Mathf.Clamp(active.stretch, 0f, maxStretch);
            _pouchLocal = new Vector3(Mathf.Clamp(local.x, -halfWidth, halfWidth), Rest.y, active.sign * stretch);
            _pouchVelocity = Vector3.zero;
        }
        else
        {
            // Without a car, the pouch moves like a damped spring toward the rest point, with
            // velocity decaying by exp(-9·dt) each frame.
            var accel = (Rest - _pouchLocal) * (220f * Time.deltaTime);
            _pouchVelocity += accel;
            _pouchVelocity *= Mathf.Exp(-9f * Time.deltaTime);
            _pouchLocal += _pouchVelocity * Time.deltaTime;
        }

        _pouch.localPosition = _pouchLocal;
        Strand(_strandLeft, leftAnchor);
        Strand(_strandRight, rightAnchor);
    }

    private void Strand(Transform strand, Vector3 anchor)
    {
        var delta = _pouchLocal - anchor;
        // A minimum length keeps LookRotation from being given a zero vector when the pouch sits
        // on an anchor.
        var length = Mathf.Max(0.05f, delta.magnitude);
        strand.localPosition = anchor + delta * 0.5f;
        strand.localRotation = Quaternion.LookRotation(delta / length, Vector3.up);
        // The strand thins as it stretches: 0.28 up to 2 m, 0.14 from 8 m on, and at 5 m the width
        // is 0.21.
        var width = Mathf.Lerp(0.28f, 0.14f, Mathf.Clamp01((length - 2f) / 6f));
        strand.localScale = new Vector3(width, width, length);
    }
}
