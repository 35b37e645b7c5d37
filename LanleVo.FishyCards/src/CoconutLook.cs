/*
 * Builds a coconut figure from generated meshes and tinted copies of a toon material, plus a dust
 * puff and a split-open burst. Make, Dust and Split each call Ensure first, which builds the
 * shared meshes, materials and husk texture once and keeps them in static fields. Every visible
 * piece is a GameObject made by Part. Short-lived pieces get a Fade that moves, spins and shrinks
 * them, then destroys them. The husk mesh's grooves use the same sine terms as the husk texture,
 * so the dents line up with the painted grain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Shader = UnityEngine.Shader;
using Color = UnityEngine.Color;

namespace LanleVo.FishyCards
{
    // A coconut built from generated meshes, painted with the game's own toon
    // material.
    internal static class CoconutLook
    {
        private const float Pi = Mathf.PI;

        private static Mesh _husk;         // the ball: slightly squashed, with grooves along the grain
        private static Mesh _ball;         // every dark/white spot: a small plain sphere
        private static Mesh _half;         // what gets left after the husk breaks
        /// <summary>
        /// Each is a separate copy of one base material, shared by every coconut and effect;
        /// changing one recolors every part that uses it.
        /// </summary>
        private static Material _huskMat, _darkMat, _whiteMat, _fleshMat, _dustMat;

        internal static Transform Make(Transform parent, float radius)
        {
            Ensure();
            Transform body = new GameObject("Body").transform;
            body.SetParent(parent, false);
            Part(body, _husk, _huskMat, Vector3.zero, Quaternion.identity, Vector3.one * radius);
            // The face is on +z. Side mirrors x for each eye: a dark ball, a small white
            // highlight, and a flat tilted dark stroke above it. The highlight's offset is not
            // mirrored, so both highlights shift the same way.
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 eye = new Vector3(0.30f * side, 0.2f, 0.97f) * radius;
                Part(body, _ball, _darkMat, eye, Quaternion.identity, Vector3.one * (0.16f * radius));
                Part(body, _ball, _whiteMat, eye + new Vector3(0.05f, 0.05f, 0.11f) * radius, Quaternion.identity, Vector3.one * (0.05f * radius));
                Quaternion tilt = Quaternion.Euler(0f, -18f * side, 28f * side);
                Part(body, _ball, _darkMat, new Vector3(0.30f * side, 0.45f, 0.86f) * radius, tilt, new Vector3(0.24f, 0.06f, 0.08f) * radius);
            }
            // A single flattened dark ball on the center line, below the eyes.
            Part(body, _ball, _darkMat, new Vector3(0f, -0.30f, 1.0f) * radius, Quaternion.identity, new Vector3(0.12f, 0.07f, 0.07f) * radius);
            return body;
        }

        // A short puff of dust at a point.
        internal static void Dust(Vector3 at)
        {
            Ensure();
            // With a null parent the local values are world values, and the scale ignores any
            // radius. Fade grows and shrinks it as (1+1.4t)(1-t²): at t=0.5 that is 1.7·0.75≈1.28
            // times the start size, and 0 at 0.30 s.
            Part(null, _ball, _dustMat, at, Quaternion.identity, new Vector3(0.22f, 0.12f, 0.22f)).gameObject.AddComponent<Fade>().Init(0.30f, Vector3.up * 0.6f, 1.4f);
        }

        // The husk breaks into two halves that fly off to either side of the
        // forward direction, plus a few bits of flesh.
        internal static void Split(Vector3 at, Vector3 forward, float radius)
        {
            Ensure();
            // A horizontal axis at right angles to forward. If forward is vertical, the cross
            // product is zero, normalized gives zero, and the halves get no sideways push.
            Vector3 across = Vector3.Cross(Vector3.up, forward).normalized;
            for (int side = -1; side <= 1; side += 2)
            {
                Transform half = new GameObject("Coconut half").transform;
                half.position = at;
                // The dome faces outward, the cut face with its flesh toward
                // the middle.
                half.rotation = Quaternion.LookRotation(forward, across * side);
                // The hemisphere is open at its rim, with no cap on the cut face.
                Part(half, _half, _huskMat, Vector3.zero, Quaternion.identity, Vector3.one * radius);
                // The same hemisphere, flattened to 0.05 high and 0.9 wide and lifted slightly,
                // closes that open cut face as a flesh-colored lid.
                Part(half, _half, _fleshMat, Vector3.up * (0.02f * radius), Quaternion.identity, new Vector3(0.9f, 0.05f, 0.9f) * radius);
                // Life 1.4 s, no growth, so it only shrinks by (1-t²). The spin mirrors by side.
                // Gravity 25 against an upward speed of 8 puts the top of the arc at about 0.32 s.
                half.gameObject.AddComponent<Fade>().Init(1.4f, across * side * 7f + Vector3.up * 8f, 0f, new Vector3(200f, 0f, 360f * side), 25f);
            }
            // Plus a few bits that fly off with them.
            var rng = new System.Random();
            // Pitch in -70..70 and any yaw tilt up within 70° of vertical. Speeds run 6–12, sizes
            // 0.12–0.22, and the bits fall at 30 for 0.9 s.
            for (int i = 0; i < 12; i++)
            {
                Vector3 dir = Quaternion.Euler((float)rng.NextDouble() * 140f - 70f, (float)rng.NextDouble() * 360f, 0f) * Vector3.up;
                Part(null, _ball, _fleshMat, at, Quaternion.identity, Vector3.one * (0.12f + 0.1f * (float)rng.NextDouble()))
                    .gameObject.AddComponent<Fade>().Init(0.9f, dir * (6f + 6f * (float)rng.NextDouble()), 0f, Vector3.zero, gravity: 30f);
            }
        }

        /// <summary>
        /// SetParent with worldPositionStays false, so the pose given is relative to parent.
        /// </summary>
        private static Transform Part(Transform parent, Mesh mesh, Material material, Vector3 local, Quaternion rot, Vector3 scale)
        {
            var part = new GameObject("Part");
            part.transform.SetParent(parent, false);
            part.transform.localPosition = local;
            part.transform.localRotation = rot;
            part.transform.localScale = scale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            return part.transform;
        }

        private static void Ensure()
        {
            // All meshes and materials are built together, so one check on _husk covers them all.
            if (_husk != null) return;
            _husk = Sphere(40, 24, husk: true);
            _ball = Sphere(14, 10, husk: false);
            _half = Hemisphere(28, 10);
            Material toon = ToonBase();
            _huskMat = Toon(toon, Color.white, HuskTexture());
            _darkMat = Toon(toon, new Color(0.05f, 0.03f, 0.02f), null);
            _whiteMat = Toon(toon, Color.white, null);
            _fleshMat = Toon(toon, new Color(0.97f, 0.95f, 0.90f), null);
            _dustMat = Toon(toon, new Color(0.85f, 0.75f, 0.6f), null);
        }

        // The game's own "ToonWood" material from the loaded assets, else the
        // material of the "Pea" obstacle, else a plain lit material.
        private static Material ToonBase()
        {
            // FindObjectsOfTypeAll also sees loaded assets that no scene object is using.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == "ToonWood" && m.shader != null) return m;
            if (Obstacles.ObstacleManager.instance != null)
                foreach (var desc in Obstacles.ObstacleManager.instance.allowedObstacleDescriptions)
                {
                    if (desc == null || desc.name != "Pea" || desc.prefab == null) continue;
                    // Searches inactive children too, because a prefab's renderers may be
                    // disabled.
                    var mr = desc.prefab.GetComponentInChildren<MeshRenderer>(true);
                    if (mr != null) return mr.sharedMaterial;
                }
            FishyCardsPlugin.Log.LogWarning("Coconut: no toon material found.");
            return new Material(Shader.Find("Universal Render Pipeline/Lit"));
        }

        // The color goes on every tint property the material has, with
        // "_RampTint" a touch darker than the surface; the texture goes on "_MainTex".
        private static Material Toon(Material source, Color c, Texture2D texture)
        {
            // A copy, so the source material is never changed.
            var m = new Material(source);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            // Color times float scales alpha too, so _RampTint also gets 0.55 alpha.
            if (m.HasProperty("_RampTint")) m.SetColor("_RampTint", c * 0.55f);
            // On a material with _RampTint, _BaseColor stays white and the tint comes from _Color;
            // otherwise, as on the Lit fallback, _BaseColor carries it.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", m.HasProperty("_RampTint") ? Color.white : c);
            if (texture != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", texture);
            return m;
        }

        // A husk picture: shades from dark to light brown, long waves of grain
        // along U crossed by finer grain, wrapping around the sphere
        // seamlessly, and a darker tone near v = 0.
        private static Texture2D HuskTexture()
        {
            const int w = 256, h = 128;
            // Repeat wrap and mipmaps; the sphere's u runs 0..1 once around, so the texture's left
            // and right edges meet at the seam.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            var c = new Color32[w * h];
            var dark = new Color(0.16f, 0.08f, 0.035f);
            var tan = new Color(0.52f, 0.31f, 0.14f);
            var frost = new Color(0.24f, 0.13f, 0.06f);
            for (int y = 0; y < h; y++)
            {
                float v = y / (float)(h - 1);
                for (int x = 0; x < w; x++)
                {
                    // u divides by w, not w-1, so x=w would be a full turn. The u frequencies 34,
                    // 87, 3 and 13 are whole numbers, so every term repeats exactly across the
                    // seam.
                    float u = x / (float)w * Pi * 2f;
                    // v wobbles u's phase: grooves bend with latitude instead of
                    // being dead vertical.
                    float grain = 0.5f + 0.5f * Mathf.Sin(u * 34f + 2.2f * Mathf.Sin(v * 9f) + 1.3f * Mathf.Sin(u * 3f));
                    float fine = 0.5f + 0.5f * Mathf.Sin(u * 87f + v * 30f);
                    // 0.20 base, up to 0.6 from the grain product and ±0.15 from a slow wave. For
                    // example, grain=fine=1 with the wave at 1 gives 0.95.
                    float shade = Mathf.Clamp01(0.20f + 0.6f * grain * fine + 0.15f * Mathf.Sin(u * 13f + v * 12f));
                    var col = Color.Lerp(dark, tan, shade);
                    // The blend factor is 0 for v≤0.12 and 1 for v≥0.32, so the top band takes the
                    // frost tone; at v=0.22 it is half and half.
                    col = Color.Lerp(frost * (0.85f + 0.3f * grain), col, Mathf.Clamp01((v - 0.12f) * 5f));
                    c[y * w + x] = col;
                }
            }
            tex.SetPixels32(c);
            tex.Apply();
            return tex;
        }

        private static Mesh Sphere(int lon, int lat, bool husk)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int j = 0; j <= lat; j++)
            {
                // The v=0 pole is at +z, where Make puts the face, so the smooth pole area lies
                // behind the eyes. Rings hold lon+1 vertices, repeating the seam column so u can
                // reach 1.
                float v = j / (float)lat, phi = v * Pi;
                for (int i = 0; i <= lon; i++)
                {
                    float u = i / (float)lon, theta = u * Pi * 2f;
                    Vector3 n = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Sin(phi) * Mathf.Sin(theta), Mathf.Cos(phi));
                    Vector3 p = n;
                    if (husk)
                    {
                        // Grooves matching the texture's grain, fading out
                        // toward the v = 0 pole.
                        float dent = 0.025f * (0.5f + 0.5f * Mathf.Sin(theta * 34f + 2.2f * Mathf.Sin(v * 9f)))
                                   + 0.012f * Mathf.Sin(theta * 87f + v * 30f);
                        // Squashed in y, stretched in z, then pulled in by the dent, at most
                        // 0.025+0.012=0.037, with the same fade-out band as the texture's frost.
                        p = new Vector3(n.x, n.y * 0.94f, n.z * 1.12f) * (1f - dent * Mathf.Clamp01((v - 0.12f) * 5f));
                    }
                    verts.Add(p);
                    uvs.Add(new Vector2(u, v));
                }
            }
            for (int j = 0; j < lat; j++)
                for (int i = 0; i < lon; i++)
                {
                    // a is a vertex in ring j and b the same column in ring j+1; each quad becomes
                    // two triangles.
                    int a = j * (lon + 1) + i, b = a + lon + 1;
                    tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            var m = new Mesh();
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            // Normals come from the dented positions, so the grooves catch light.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // Half of the same squashed sphere, dome up, for the broken halves.
        private static Mesh Hemisphere(int lon, int lat)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int j = 0; j <= lat; j++)
            {
                // phi runs only to π/2, so the pole is on +y and the rim is at y=0, with the
                // husk's 0.94 and 1.12 squash.
                float v = j / (float)lat, phi = v * Pi * 0.5f;
                for (int i = 0; i <= lon; i++)
                {
                    float u = i / (float)lon, theta = u * Pi * 2f;
                    verts.Add(new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi) * 0.94f, Mathf.Sin(phi) * Mathf.Sin(theta) * 1.12f));
                    // v starts at 0.3, so the halves show almost none of the texture's dark frost
                    // band.
                    uvs.Add(new Vector2(u, 0.3f + v * 0.7f));
                }
            }
            for (int j = 0; j < lat; j++)
                for (int i = 0; i < lon; i++)
                {
                    int a = j * (lon + 1) + i, b = a + lon + 1;
                    // The triangle winding is the reverse order of Sphere's.
                    tris.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            var m = new Mesh();
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Init must follow AddComponent: it records the starting scale, and with _life still 0 the
        /// first Update destroys the object.
        /// </summary>
        private sealed class Fade : MonoBehaviour
        {
            private float _life, _age, _grow, _gravity;
            private Vector3 _velocity, _spin;
            private Vector3 _scale;
            internal void Init(float life, Vector3 velocity, float grow, Vector3 spin = default, float gravity = 0f)
            { _life = life; _velocity = velocity; _grow = grow; _spin = spin; _gravity = gravity; _scale = transform.localScale; }
            private void Update()
            {
                _age += Time.deltaTime;
                if (_age >= _life) { Destroy(gameObject); return; }
                // Velocity is updated before position, so gravity counts within the same frame.
                _velocity += Vector3.down * _gravity * Time.deltaTime;
                transform.position += _velocity * Time.deltaTime;
                // Spin is in degrees per second about the object's own axes.
                transform.Rotate(_spin * Time.deltaTime, Space.Self);
                float t = _age / _life;
                // The (1-t²) factor reaches 0 at the end of life, so the piece shrinks away before
                // it is destroyed.
                transform.localScale = _scale * (1f + _grow * t) * (1f - t * t);
            }
        }
    }
}
