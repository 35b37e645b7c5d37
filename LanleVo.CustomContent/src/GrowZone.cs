using System;
using Obstacles;
using Player;
using UnityEngine;

namespace LanleVo.CustomContent
{
    // Size-up: a timed CarModifier owned by this component, so entering the trigger again
    // postpones the shrink rather than stacking a second one.

    internal sealed class GrowZone : MonoBehaviour
    {
        public float duration = 8f;
        public float scale = 2.2f;

        Obstacle _obstacle;
        CarModifier _modifier;

        void Start()
        {
            _obstacle = GetComponentInParent<Obstacle>();
            _modifier = ScriptableObject.CreateInstance<CarModifier>();
            _modifier.id = "CUSTOMCONTENT_MAGNIFIED";
            _modifier.durationSeconds = duration;
            _modifier.isUniquePerApplier = true;      // entering again just postpones
            // The curve multiplies the full scale, so 1 / scale at both ends gives factor 1: the
            // car starts and ends at its own size.
            float eased = 1f / scale;                 // so the car starts and ends at its own size
            AnimationCurve curve = new AnimationCurve(                      // grow, hold, shrink
                new Keyframe(0f, eased),
                new Keyframe(0.08f, 1f),
                new Keyframe(0.88f, 1f),
                new Keyframe(1f, eased));
            _modifier.scale = new CarModifier.ModifierValue<Vector3>(
                CarModifier.ModifierValueType.CURVE_MULTIPLY, curve, Vector3.one * scale);
        }

        void OnTriggerEnter(Collider other)
        {
            if (!_modifier || !CarLookup.IsPlaced(_obstacle)
                || !CarLookup.TryGetAnyCar(other, out SphereCarController car))
            {
                return;
            }
            // Registered with this component as the applier, so one zone gives one modifier per
            // car.
            _modifier.Register(car, this);
        }

        void OnDestroy()
        {
            if (_modifier)
            {
                // Created at runtime, so the ScriptableObject needs destroying or it outlives the
                // zone.
                UnityEngine.Object.Destroy(_modifier);
            }
        }
    }

    // While a car is scaled up, its floor raycast distance is stretched by the same factor,
    // and put back when it returns to size.
    [HarmonyLib.HarmonyPatch(typeof(SphereCarController), "ApplyModifiers")]
    static class GrowGroundCheckPatch
    {
        static readonly System.Collections.Generic.Dictionary<SphereCarController, float> Applied =
            new System.Collections.Generic.Dictionary<SphereCarController, float>();

        static void Postfix(SphereCarController __instance)
        {
            try
            {
                Stretch(__instance);
            }
            catch (Exception ex)
            {
                Guard.Report("Grow", ex);
            }
        }

        static void Stretch(SphereCarController car)
        {
            // Only enlargement stretches the raycast; shrink factors count as 1.
            float factor = car.scaleModifier > 1f ? car.scaleModifier : 1f;
            if (!Applied.TryGetValue(car, out float old))
            {
                old = 1f;
            }
            if (Math.Abs(factor - old) < 0.0001f)
            {
                return;
            }
            // The earlier stretch is divided out first, so the base distance never compounds: a
            // base of 1 at factor 2.2 becomes 2.2, then 1 again.
            car.floorRaycastDistance = car.floorRaycastDistance / old * factor;
            if (factor == 1f)
            {
                // Cars back at normal size are dropped so the table does not keep them.
                Applied.Remove(car);
            }
            else
            {
                Applied[car] = factor;
            }
        }
    }
}
