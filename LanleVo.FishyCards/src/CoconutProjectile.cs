using Game;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.FishyCards
{
    /// <summary>
    /// A thrown coconut, on every machine: it flies from the origin and chases its target, turning badly,
    /// or goes straight on when there is none. The machine that drives a car decides whether it is hit.
    /// </summary>
    internal sealed class CoconutProjectile : MonoBehaviour
    {
        private const float Radius = 0.6f;
        // Degrees per second it can turn: a fast car that swerves gets away.
        private const float TurnRate = 60f;
        private const float HitDistance = 1.6f;
        private const float Lifetime = 6f;

        internal int Id, Thrower, Target;
        private float _speed, _age;
        private bool _hit;
        private Transform _body;

        internal static CoconutProjectile Launch(int id, int thrower, int target, Vector3 origin, Vector3 direction, float speed)
        {
            var go = new GameObject("Coconut " + id);
            go.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction, Vector3.up));
            var p = go.AddComponent<CoconutProjectile>();
            p.Id = id; p.Thrower = thrower; p.Target = target; p._speed = speed;
            p._body = CoconutLook.Make(go.transform, Radius);
            CoconutLook.Dust(origin);
            return p;
        }

        private static bool Racing(Player.PlayerData p) => p != null && p.controller != null && !p.isDead.Value && !p.finishedRace.Value;

        private static Player.PlayerData Racer(int index)
        {
            foreach (Player.PlayerData p in GameManager.Players)
                if (Racing(p) && p.playerIndex.Value == index) return p;
            return null;
        }

        private void Update()
        {
            if (_hit) return;
            float dt = Time.deltaTime;
            _age += dt;
            if (_age > Lifetime) { Destroy(gameObject); return; }

            Player.PlayerData target = Target >= 0 ? Racer(Target) : null;
            if (target != null)
            {
                Vector3 to = target.controller.sphereRigidbody.position - transform.position;
                if (to.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to, Vector3.up), TurnRate * dt);
            }
            transform.position += transform.forward * (_speed * dt);
            _body.Rotate(Vector3.right * (720f * dt), Space.Self);

            // Only the owner of a car reports it hit, so each hit is reported once.
            foreach (Player.PlayerData p in GameManager.Players)
            {
                if (!Racing(p) || !p.IsOwner || p.playerIndex.Value == Thrower) continue;
                Vector3 at = p.controller.sphereRigidbody.position;
                if ((at - transform.position).magnitude > HitDistance) continue;
                _hit = true;
                Coconut.ReportHit(Id, p, at);
                return;
            }
        }

        /// <summary>The coconut bursts on the victim, whose car is destroyed; the kill is the card's.</summary>
        internal void Pop(Vector3 at, int victim)
        {
            _hit = true;
            CoconutLook.Split(at, transform.forward, Radius);
            Player.PlayerData p = Racer(victim);
            NetworkManager nm = NetworkManager.Singleton;
            if (p != null && (nm == null || nm.IsServer)) p.Die(Coconut.CreditOf(Thrower), false);
            FishyCardsPlugin.Log.LogInfo("Coconut " + Id + " hit player " + victim + ".");
            Destroy(gameObject);
        }
    }
}
