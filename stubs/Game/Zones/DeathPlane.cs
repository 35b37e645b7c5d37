// Stand-in for the game's death plane under the fog: cars that fall below it die.
using Game;
using UnityEngine;

namespace Zones
{
    // Cars that fall `depth` below this plane die.
    public class DeathPlane : MonoBehaviour
    {
        public float depth = 3.5f;

        private void FixedUpdate()
        {
            if (!GameManager.IsRacing) return;
            foreach (var p in GameManager.Players)
                if (p && p.controller && !p.isDead.Value && !p.finishedRace.Value && p.controller.sphereRigidbody.position.y < transform.position.y - depth)
                    p.Die(null, false);
        }
    }
}
