// Stand-in for the game's global Ray component: a beam along its forward axis reporting what it hits.
using UnityEngine;

// A beam along its forward axis, `length` long, reporting what it hits each physics step.
public class Ray : MonoBehaviour
{
    public float length = 20f;

    private void FixedUpdate()
    {
        if (Physics.Raycast(transform.position, transform.forward, out var h, length)) OnHit(h.collider);
    }

    protected virtual void OnHit(Collider collider) { }
}
