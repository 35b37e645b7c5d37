/*
 * Builds an uncommon obstacle card: a cube pillar under the obstacle, with a PushZone that throws
 * cars away. BindConfig creates the width, height and bounce-factor entries, and Build reads all
 * three, so BindConfig has to run first. The same width and height size the cube and set the
 * footprint corners that are checked against forbidden zones.
 */
using BepInEx.Configuration;
using Obstacles;
using UnityEngine;

namespace LanleVo.CustomContent
{
    /// <summary>A solid pillar that pushes away any car that hits it.</summary>
    internal sealed class BumperPillar : CustomObstacle
    {
        public override string Id => "BumperPillar";
        /// <summary>
        /// A fixed literal rather than one made at run time, so this card has the same Guid in
        /// every run.
        /// </summary>
        public override System.Guid Guid { get; } = new System.Guid("6f1c2a5e-3b7d-4c1e-9a8f-2d5b7e0c4a11");

        protected override CardRarity DefaultRarity => CardRarity.Uncommon;
        public override string DisplayName => "The Bumper";

        public override string Description =>
            "A solid pillar that <color=#2F7BFF>bounces</color> any vehicle that hits it.";

        /// <summary>
        /// All three stay null until BindConfig runs, so Build called earlier would fail on the
        /// first Value read.
        /// </summary>
        private ConfigEntry<float> _width, _height, _bounceFactor;

        internal override void BindConfig(ConfigFile config)
        {
            // The base entries are bound before this card's own three, and all of them share the
            // same Section.
            base.BindConfig(config);
            _width = config.Bind(Section, "Width", 3f, "Pillar width in metres. Must match for every player.");
            _height = config.Bind(Section, "Height", 3f, "Pillar height in metres. Must match for every player.");
            _bounceFactor = config.Bind(Section, "BounceFactor", 1f, "Push strength: 1 throws cars away at 18 m/s. Must match for every player.");
        }

        internal override void Build(Obstacle obstacle, CarrierParts carrier)
        {
            float w = _width.Value, h = _height.Value;

            var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bar.name = "CustomContent_BumperPillar";
            bar.layer = carrier.SolidLayer;
            bar.transform.SetParent(obstacle.transform, false);
            // Half the height raises the centre so the cube's base sits at the obstacle origin:
            // with the default 3 m the centre is at y=1.5 and the cube spans 0 to 3.
            bar.transform.localPosition = VisualSwap.ToLocal(new Vector3(0f, h / 2f, 0f), carrier);
            // Width is used for both x and z, so the footprint is always square.
            bar.transform.localScale = VisualSwap.ToLocal(new Vector3(w, h, w), carrier);

            // Use the carrier's material when it has one.
            if (carrier.Material)
                bar.GetComponent<MeshRenderer>().sharedMaterial = carrier.Material;

            var zone = bar.AddComponent<PushZone>();
            // BounceFactor scales the speed linearly: 1 gives 18, 0.5 gives 9, and 0 gives a zone
            // with speed 0.
            zone.speed = 18f * _bounceFactor.Value;
            // The upward part stays fixed at 4 and is not scaled by BounceFactor.
            zone.up = 4f;

            // Centre and the four corners of the footprint are checked
            // against forbidden zones.
            float half = w / 2f;
            // With the default width of 3, half is 1.5, so the corners are (±1.5, 0, ±1.5) before
            // ToLocal, while the centre is used as it is.
            obstacle.pointsToCheckForbiddenZones = new[]
            {
                Vector3.zero,
                VisualSwap.ToLocal(new Vector3(half, 0f, half), carrier),
                VisualSwap.ToLocal(new Vector3(-half, 0f, half), carrier),
                VisualSwap.ToLocal(new Vector3(half, 0f, -half), carrier),
                VisualSwap.ToLocal(new Vector3(-half, 0f, -half), carrier),
            };
        }
    }
}
