// Stand-in for the game's off-centre rotator.
using UnityEngine;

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
