// Stand-in for the game's obstacle parts: trigger zones acting on cars (kill, bounce, speed), rays and kill rays, score zones, speed cameras and the animated transformations.
using Game;
using Player;
using Unity.Netcode;
using UnityEngine;

namespace Obstacles
{
    // A trigger acting on the cars of a live obstacle during a race.
    public class Zone : MonoBehaviour
    {
        public Obstacle parent;

        protected virtual void Awake()
        {
            if (!parent) parent = GetComponentInParent<Obstacle>();
        }

        protected bool Live => (!parent || parent.state == Obstacle.ObstacleState.Placed) && GameManager.IsRacing;

        protected static bool Car(Collider other, out PlayerData player, out Rigidbody body)
        {
            var net = other.GetComponentInParent<PlayerNetworking>();
            player = net ? net.playerInfos : null;
            body = player && player.controller ? player.controller.sphereRigidbody : null;
            return body;
        }
    }

    public class ZoneWithMinSpeed : Zone
    {
        public float minSpeed;
    }

    public class KillZone : Zone
    {
        public enum KillZoneNormalType { Up, Right, Forward }

        public float alignedVelocityToKill;
        public KillZoneNormalType alignedVelocityNormalType;

        private void OnTriggerEnter(Collider other)
        {
            if (!Live || !Car(other, out var player, out var body) || player.isDead.Value) return;
            var normal = alignedVelocityNormalType == KillZoneNormalType.Up ? transform.up
                : alignedVelocityNormalType == KillZoneNormalType.Right ? transform.right : transform.forward;
            if (alignedVelocityToKill > 0f && Mathf.Abs(Vector3.Dot(body.velocity, normal)) < alignedVelocityToKill) return;
            player.Die(parent, false);
        }
    }

    // Kills the car its ray hits.
    public class KillRay : global::Ray
    {
        Obstacle obstacle;

        private void Awake() => obstacle = GetComponentInParent<Obstacle>();

        protected override void OnHit(Collider hit)
        {
            if ((obstacle && obstacle.state != Obstacle.ObstacleState.Placed) || !GameManager.IsRacing) return;
            var net = hit.GetComponentInParent<PlayerNetworking>();
            if (net && net.playerInfos && !net.playerInfos.isDead.Value) net.playerInfos.Die(obstacle, false);
        }
    }

    public class BounceZone : Zone
    {
        public float bounceFactor = 1f;
        public bool useCollisionNormal, useCustomNormal, counterNegativeVelocity, useCustomVelocity;
        public Vector3 customNormal = Vector3.up, customBounceVelocity;

        private void OnTriggerEnter(Collider other)
        {
            if (!Live || !Car(other, out _, out var body)) return;
            if (useCustomVelocity)
            {
                body.velocity = transform.TransformDirection(customBounceVelocity);
                return;
            }
            var normal = useCustomNormal ? transform.TransformDirection(customNormal).normalized
                : useCollisionNormal ? (body.position - transform.position).normalized : transform.up;
            var v = body.velocity;
            float into = Vector3.Dot(v, normal);
            if (counterNegativeVelocity && into < 0f) v -= normal * into;
            body.velocity = v + normal * (Mathf.Abs(into) * bounceFactor);
        }

        private void OnCollisionEnter(Collision collision) => OnTriggerEnter(collision.collider);
    }

    public class AccelerationZone : Zone
    {
        public BoxCollider trigger;
        public float acceleration = 30f, velocityOnEnter = 40f;
        public bool setVelocityOnEnter, dynamicResize;

        private void OnTriggerEnter(Collider other)
        {
            if (Live && setVelocityOnEnter && Car(other, out _, out var body)) body.velocity = transform.forward * velocityOnEnter;
        }

        private void OnTriggerStay(Collider other)
        {
            if (Live && Car(other, out _, out var body)) body.AddForce(transform.forward * acceleration, ForceMode.Acceleration);
        }
    }

    public class SlowDownZone : Zone
    {
        public float slowDownFactor = 0.5f;
        public bool stopCompletelyOnEnter;

        private void OnTriggerEnter(Collider other)
        {
            if (Live && stopCompletelyOnEnter && Car(other, out _, out var body)) body.velocity = Vector3.zero;
        }

        private void OnTriggerStay(Collider other)
        {
            if (Live && Car(other, out _, out var body)) body.velocity *= Mathf.Clamp01(1f - slowDownFactor * Time.fixedDeltaTime);
        }
    }

    // Networked parts that score for the owner or flash speeding cars.
    public class ScorePointZone : NetworkBehaviour
    {
    }

    public class SpeedCamera : NetworkBehaviour
    {
    }

    [System.Serializable]
    public class NetworkAnimatedParameter
    {
        public static float GlobalSpeedFactor = 1f;
        public float value;
    }

    // Moves `target` back and forth between min and max along `easing`, `speed` cycles per second; subclasses apply x, y, z.
    public abstract class NetworkAnimatedTransformation : MonoBehaviour
    {
        public Transform target;
        public Vector3 min, max = Vector3.one, restingRotation, restingScale = Vector3.one;
        public float speed = 0.5f;
        public AnimationCurve easing = new AnimationCurve(new Keyframe(0f, 0f, 1f, 1f), new Keyframe(1f, 1f, 1f, 1f)) { preWrapMode = WrapMode.Loop, postWrapMode = WrapMode.Loop };
        public int previewStepsNumber;
        public NetworkAnimatedParameter x = new NetworkAnimatedParameter(), y = new NetworkAnimatedParameter(), z = new NetworkAnimatedParameter();

        private void Update()
        {
            if (!target) return;
            double t = Utils.TimeUtils.CurrentTimeOnServerSec * speed * NetworkAnimatedParameter.GlobalSpeedFactor;
            // The curve's wrap mode makes the motion loop or go back and forth.
            float e = easing.Evaluate((float)t);
            x.value = Mathf.LerpUnclamped(min.x, max.x, e);
            y.value = Mathf.LerpUnclamped(min.y, max.y, e);
            z.value = Mathf.LerpUnclamped(min.z, max.z, e);
            UpdateValues();
        }

        public abstract void UpdateValues();
        public abstract void DoPreview();
    }

    public class NetworkAnimatedRotation : NetworkAnimatedTransformation
    {
        public override void UpdateValues() => target.localRotation = Quaternion.Euler(x.value, y.value, z.value);
        public override void DoPreview() => target.localRotation = Quaternion.Euler(restingRotation);
    }

    public class NetworkAnimatedScale : NetworkAnimatedTransformation
    {
        public override void UpdateValues() => target.localScale = new Vector3(x.value, y.value, z.value);
        public override void DoPreview() => target.localScale = restingScale;
    }
}
