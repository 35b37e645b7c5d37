// Stand-in for the game's car: SphereCarController (a rolling sphere body with the car model on top, ground and surface checks, gravity, modifiers, horn), its effects and CarModifier.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Sounds;
using UnityEngine;
using UnityEngine.InputSystem;
using World;

namespace Player
{
    public class SphereCarController : MonoBehaviour
    {
        public Rigidbody sphereRigidbody;
        public PlayerData player;
        public Transform car;
        public CarEffects effects;
        public AudioSource hornSource;
        public LayerMask floorLayerMask;
        public float speed = 30f, maxSpeed = 45f, reverseSpeed = 15f, driftSpeed = 25f;
        public float floorRaycastDistance = 1.2f, scaleModifier = 1f, steerInput, accelerationInput;
        public int dashCount = 1;
        public float Acceleration => accelerationInput;
        public bool OnGround { get; private set; }
        public Surface CurrentSurface { get; private set; }
        public float SphereRadius => sphereRigidbody && sphereRigidbody.GetComponent<SphereCollider>() is { } s && s
            ? s.radius * sphereRigidbody.transform.lossyScale.x : 0.5f;

        readonly List<(CarModifier modifier, UnityEngine.Object applier, float start)> modifiers = new List<(CarModifier, UnityEngine.Object, float)>();

        public float Steer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => steerInput;
        }

        public float AirSteer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => steerInput * 0.5f;
        }

        // The throttle follows the player's Accelerate action, the horn its Honk action.
        private void Start()
        {
            var accelerate = player && player.inputs && player.inputs.actions ? player.inputs.actions.FindAction("Player/Accelerate") : null;
            if (accelerate != null) { accelerate.performed += c => accelerationInput = 1f; accelerate.canceled += c => accelerationInput = 0f; }
            var honk = player && player.inputs && player.inputs.actions ? player.inputs.actions.FindAction("Player/Honk") : null;
            if (honk == null) return;
            honk.performed += SetHonk;
            honk.canceled += SetHonk;
        }

        private void FixedUpdate()
        {
            if (!sphereRigidbody) return;
            var down = Physics.Raycast(sphereRigidbody.position, Vector3.down, out var hit, SphereRadius + floorRaycastDistance, floorLayerMask, QueryTriggerInteraction.Ignore);
            OnGround = down;
            // Floor contact: a floor at or above the sphere's bottom (a road rising under it) holds it on top, no longer falling.
            if (down && hit.distance <= SphereRadius)
            {
                sphereRigidbody.position += Vector3.up * (SphereRadius - hit.distance);
                if (sphereRigidbody.velocity.y < 0f) sphereRigidbody.velocity = Vector3.ProjectOnPlane(sphereRigidbody.velocity, Vector3.up);
            }
            if (down && hit.collider.GetComponentInParent<SurfaceInfo>() is { } info && info) CurrentSurface = info.surface;
            ApplyModifiers();
            if (!OnGround) sphereRigidbody.AddForce(GravityShape.GravityAt(sphereRigidbody.position), ForceMode.Acceleration);
            if (car)
            {
                car.position = sphereRigidbody.position;
                var flat = Vector3.ProjectOnPlane(sphereRigidbody.velocity, Vector3.up);
                if (flat.sqrMagnitude > 0.01f) car.rotation = Quaternion.LookRotation(flat, Vector3.up);
            }
        }

        public void Teleport(Vector3 position, Quaternion rotation, Vector3 forward, Vector3 velocity, Vector3 angularVelocity)
        {
            sphereRigidbody.position = position;
            sphereRigidbody.velocity = velocity;
            sphereRigidbody.angularVelocity = angularVelocity;
            if (car) car.SetPositionAndRotation(position, forward.sqrMagnitude > 0f ? Quaternion.LookRotation(forward, Vector3.up) : rotation);
        }

        public void AddModifier(CarModifier modifier, UnityEngine.Object applier)
        {
            if (modifier.isUniquePerApplier) modifiers.RemoveAll(m => m.modifier == modifier && m.applier == applier);
            modifiers.Add((modifier, applier, Time.time));
        }

        // Drops spent modifiers and scales the car by the product of the live ones.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyModifiers()
        {
            modifiers.RemoveAll(m => !m.modifier || Time.time - m.start > m.modifier.durationSeconds);
            float scale = 1f;
            foreach (var m in modifiers)
                if (m.modifier.scale != null) // CURVE_MULTIPLY: the value times the curve at the elapsed share of the duration
                    scale *= m.modifier.scale.value.x * m.modifier.scale.curve.Evaluate((Time.time - m.start) / Mathf.Max(0.01f, m.modifier.durationSeconds));
            scaleModifier = scale;
            if (car) car.localScale = Vector3.one * scale;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHonk(InputAction.CallbackContext context)
        {
            if (!hornSource) return;
            if (context.performed) hornSource.Play();
            else if (context.canceled) hornSource.Stop();
        }
    }

    public class CarEffects : MonoBehaviour
    {
        public AudioClipCollection deathAudioClipCollection;

        // The game's checkpoint flash and sound: not modelled.
        public void PassCheckPoint() { }
    }

    public class CarModifier : ScriptableObject
    {
        public enum ModifierValueType { CURVE_MULTIPLY }

        [Serializable]
        public class ModifierValue<T>
        {
            public ModifierValueType type;
            public AnimationCurve curve;
            public T value;

            public ModifierValue(ModifierValueType type, AnimationCurve curve, T value)
            {
                this.type = type;
                this.curve = curve;
                this.value = value;
            }
        }

        public string id;
        public float durationSeconds = 5f;
        public bool isUniquePerApplier;
        public ModifierValue<Vector3> scale;

        public void Register(SphereCarController car, UnityEngine.Object applier)
        {
            if (car) car.AddModifier(this, applier);
        }
    }
}
