// Stand-in for small game components that live in their own namespaces: biome visuals, the death plane under the fog, an off-centre rotator and a localized label.
using Game;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using World;

namespace Environments
{
    // The root of one biome's scenery in a level.
    public class EnvironmentBiomeVisuals : MonoBehaviour
    {
        public LevelEnvironmentBiome biome;
    }
}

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

namespace Eccentric
{
    // Turns its object around an axis through a point offset from its pivot.
    public class EccentricRotator : MonoBehaviour
    {
        public Vector3 axis = Vector3.up, offset = Vector3.forward;
        public float degreesPerSecond = 90f;

        private void Update()
        {
            var pivot = transform.TransformPoint(offset);
            var turn = Quaternion.AngleAxis(degreesPerSecond * Time.deltaTime, axis);
            transform.SetPositionAndRotation(pivot + turn * (transform.position - pivot), turn * transform.rotation);
        }
    }
}

namespace TLDLocalization
{
    // Puts a localized string into the label on the same object.
    public class LocalizedLabel : MonoBehaviour
    {
        public LocalizedString text = new LocalizedString();

        private void OnEnable()
        {
            var label = GetComponent<TMP_Text>();
            if (label) label.text = text.GetLocalizedString();
        }
    }
}
