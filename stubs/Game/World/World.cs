// Stand-in for the game's world: surfaces (Surface, SurfaceManager, SurfaceInfo), road tiles (LevelTileObject), environment biomes, lighting and gravity shapes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Player;
using UnityEngine;
using Utils;

namespace World
{
    public class Surface : ScriptableObject
    {
        [Serializable]
        public class SurfaceEffects
        {
            public Material material;
            public Color mainColor = Color.gray, lightColor = Color.white, darkColor = Color.black;
            public int driftParticlesMax = 20, slipParticlesMax = 10;
        }

        public float friction = 1f, stickyness, accelerationModifier = 1f, wetness, driftFriction = 0.5f, bouncyness;
        public Color32 skidMarkColor = new Color32(30, 30, 30, 255);
        public SurfaceEffects effects = new SurfaceEffects();
        public CarModifier[] carModifiers = new CarModifier[0];
    }

    public class SurfaceManager : MonoBehaviour
    {
        public static SurfaceManager instance;
        public Surface defaultSurface;
        public Surface[] surfaces = new Surface[0];
        public List<Material> swappableMaterials = new List<Material>();

        public static Surface DefaultSurface => instance ? instance.defaultSurface : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            instance = this;
        }

        // A material that takes a tile's surface look: the material of any known surface, or one listed as swappable.
        public static bool IsSwappableMaterial(Material material) =>
            instance && material && (instance.swappableMaterials.Contains(material) || instance.surfaces.Any(s => s && s.effects?.material == material));
    }

    public class SurfaceInfo : MonoBehaviour
    {
        public Surface surface;
    }

    // A road tile: its id, its surface and the renderers that show it.
    public class LevelTileObject : MonoBehaviour
    {
        public SerializableGuid id = new SerializableGuid(Guid.NewGuid());
        public Mesh nonBatchedMesh;
        public SurfaceInfo SurfaceInfo { get; private set; }
        public MeshRenderer[] Renderers { get; private set; }

        private void Awake()
        {
            if (!SurfaceInfo) SurfaceInfo = GetComponentInChildren<SurfaceInfo>(true);
            if (Renderers == null || Renderers.Length == 0) Renderers = GetComponentsInChildren<MeshRenderer>(true);
        }
    }

    public class LevelEnvironmentBiome : ScriptableObject
    {
        public float fogStartDistance = 50f, fogEndDistance = 400f;
        public Surface matchingSurface;
    }

    public class LevelLighting : MonoBehaviour
    {
    }

    // Gravity the car feels when off the ground: the sum of every enabled shape, or plain downward gravity when there is none.
    public abstract class GravityShape : MonoBehaviour
    {
        static readonly List<GravityShape> Shapes = new List<GravityShape>();

        protected virtual void OnEnable() => Shapes.Add(this);
        protected virtual void OnDisable() => Shapes.Remove(this);

        public abstract Vector3 GetGravityAtPoint(Vector3 position);

        public static Vector3 GravityAt(Vector3 position)
        {
            if (Shapes.Count == 0) return Vector3.down * 40f;
            var sum = Vector3.zero;
            foreach (var s in Shapes) sum += s.GetGravityAtPoint(position);
            return sum;
        }
    }

    public class GravityShapeInfinitePlane : GravityShape
    {
        public float gravity = 40f;

        public override Vector3 GetGravityAtPoint(Vector3 position) => -transform.up * gravity;
    }

    public class GravityShapeSimpleSphere : GravityShape
    {
        public float gravity = 40f, innerRadius = 5f, outerRadius = 50f;
        public bool useObjectScale = true;

        public override Vector3 GetGravityAtPoint(Vector3 position)
        {
            float scale = useObjectScale ? transform.lossyScale.x : 1f;
            var toCentre = transform.position - position;
            float d = toCentre.magnitude;
            return d < innerRadius * scale || d > outerRadius * scale ? Vector3.zero : toCentre.normalized * gravity;
        }
    }
}
