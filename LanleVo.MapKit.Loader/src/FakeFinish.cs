/*
 * Places look-alike copies of the race's finish line at every KitFakeFinish marker in a loaded map
 * and returns how many were made, or 0 when there are no markers or no finish line. Build clones
 * the real finish object and hands each clone to Strip, which removes everything but transforms,
 * meshes, renderers, lights and particle systems, so the copies only show and do nothing.
 */
using System;
using Game;
using LanleVo.MapKit.SDK;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanleVo.MapKit.Loader
{
    internal static class FakeFinish
    {
        public static int Build(GameObject mapGo, FinishLine finish)
        {
            var spots = mapGo.GetComponentsInChildren<KitFakeFinish>(true);
            // A map without markers, or a race without a finish line, gets no copies.
            if (spots.Length == 0 || finish == null)
            {
                return 0;
            }

            var holder = new GameObject("MapKit_FakeFinishHolder");
            // Cloning under an inactive parent keeps the clone's components from waking up before
            // Strip removes them; the clone wakes only once it is moved under an active marker.
            holder.SetActive(false);
            foreach (var spot in spots)
            {
                var go = Object.Instantiate(finish.gameObject, holder.transform);
                go.name = "FakeFinish";
                Strip(go);
                go.transform.SetParent(spot.transform, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
            }

            // The holder is empty by now, since every clone has been moved under its marker.
            Object.Destroy(holder);
            return spots.Length;
        }

        static bool Keep(Component c)
        {
            // Particle systems are matched by type name rather than by type.
            return c is Transform or MeshFilter or Renderer or Light || c.GetType().Name == "ParticleSystem";
        }

        static void Strip(GameObject go)
        {
            // A component that another one requires can only go once the other is gone, so removal
            // is repeated, up to four passes, until a pass removes everything it tries.
            for (var pass = 0; pass < 4; pass++)
            {
                var blocked = false;
                foreach (var c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || Keep(c))
                    {
                        continue;
                    }

                    try
                    {
                        Object.DestroyImmediate(c);
                        // The engine refuses, without throwing, to remove a component another one requires.
                        if (c != null) blocked = true;
                    }
                    catch (Exception)
                    {
                        blocked = true;
                    }
                }

                if (!blocked)
                {
                    break;
                }
            }
        }
    }
}
