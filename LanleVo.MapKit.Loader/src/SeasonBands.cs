using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Menus;
using Game.Levels;
using UnityEngine;
using UnityEngine.UI;
using World;

namespace LanleVo.MapKit.Loader
{
    /// A level select tile showing every season the level has: the tile's
    /// image becomes the first band and a copy of it takes each other one,
    /// all splitting the image's original rect side by side.
    internal static class SeasonBands
    {
        private sealed class Band
        {
            public Vector2 AnchorMin, AnchorMax, OffsetMin, OffsetMax;
            public readonly List<Image> Copies = new List<Image>();
        }

        /// <summary>
        /// Keyed by the image, so the rect saved on first use stays the full tile even after it was
        /// shrunk into a band.
        /// </summary>
        private static readonly Dictionary<Image, Band> Bands = new Dictionary<Image, Band>();

        public static void Apply(Image image, IList<(Sprite art, Color color, float rasterScale)> looks)
        {
            // Tiles are reused: clone only on first use, then shrink back to
            // the single image when fewer than two looks are given.
            if (image == null) return;
            RectTransform rt = image.rectTransform;
            if (!Bands.TryGetValue(image, out Band band))
            {
                band = new Band
                {
                    AnchorMin = rt.anchorMin, AnchorMax = rt.anchorMax,
                    OffsetMin = rt.offsetMin, OffsetMax = rt.offsetMax
                };
                Bands[image] = band;
            }

            int wanted = looks != null ? looks.Count : 0;
            if (wanted < 2)
            {
                // Restores the full original rect and hides every copy.
                SetRect(rt, band, 0f, 1f);
                Fade(image, false);
                foreach (Image copy in band.Copies)
                    if (copy != null) copy.gameObject.SetActive(false);
                return;
            }
            // Copies are only ever added, never destroyed; spare ones are hidden below.
            while (band.Copies.Count < wanted - 1)
            {
                GameObject clone = UnityEngine.Object.Instantiate(image.gameObject, image.transform.parent);
                clone.name = $"{image.gameObject.name}_MapKitSeason{band.Copies.Count + 1}";
                band.Copies.Add(clone.GetComponent<Image>());
            }
            for (int i = 0; i < wanted; i++)
            {
                Image part = i == 0 ? image : band.Copies[i - 1];
                part.gameObject.SetActive(true);
                if (i > 0)
                    // Right above the tile's own image, so whatever lives on
                    // top of it keeps painting over the bands.
                    part.transform.SetSiblingIndex(image.transform.GetSiblingIndex() + i);
                // Splits the original width evenly. Example: 3 looks give bands 0 to 1/3, 1/3 to
                // 2/3 and 2/3 to 1.
                SetRect(part.rectTransform, band, (float)i / wanted, (float)(i + 1) / wanted);
                part.sprite = looks[i].art;
                part.color = looks[i].color;
                part.type = Image.Type.Tiled;
                part.pixelsPerUnitMultiplier = looks[i].rasterScale;
                Fade(part, true);
            }
            // Copy i - 1 serves band i, so copies from index wanted - 1 on are unused.
            for (int i = wanted - 1; i < band.Copies.Count; i++)
                band.Copies[i].gameObject.SetActive(false);
        }

        private static void SetRect(RectTransform rt, Band band, float from, float to)
        {
            // Only x is split; the vertical anchors and offsets stay at the original values.
            rt.anchorMin = new Vector2(Mathf.Lerp(band.AnchorMin.x, band.AnchorMax.x, from), band.AnchorMin.y);
            rt.anchorMax = new Vector2(Mathf.Lerp(band.AnchorMin.x, band.AnchorMax.x, to), band.AnchorMax.y);
            rt.offsetMin = new Vector2(Mathf.Lerp(band.OffsetMin.x, band.OffsetMax.x, from), band.OffsetMin.y);
            rt.offsetMax = new Vector2(Mathf.Lerp(band.OffsetMin.x, band.OffsetMax.x, to), band.OffsetMax.y);
        }

        private static void Fade(Image image, bool on)
        {
            SeasonFade fade = image.GetComponent<SeasonFade>();
            if (fade == null)
            {
                // A missing fade that should be off needs no component.
                if (!on) return;
                fade = image.gameObject.AddComponent<SeasonFade>();
            }
            fade.enabled = on;
            // Forces the mesh to rebuild so the fade change shows.
            image.SetVerticesDirty();
        }

        /// The level's seasons that have a theme in the level select.
        public static List<Surface> Themed(
            Level level,
            Dictionary<Surface, LevelSelect.LevelSelectSurfaceUiElementValues> themes)
            => themes == null ? new List<Surface>()
                : LevelRegistry.SeasonsOf(level).Where(themes.ContainsKey).ToList();

        /// Pushes the pattern colour 40% toward the accent and raises its
        /// alpha, clamped to [0.15, 0.4].
        public static Color Stronger(Color pattern, Color accent)
            => new Color(
                Mathf.Lerp(pattern.r, accent.r, 0.4f),
                Mathf.Lerp(pattern.g, accent.g, 0.4f),
                Mathf.Lerp(pattern.b, accent.b, 0.4f),
                Mathf.Clamp(pattern.a * 1.15f, 0.15f, 0.4f));
    }

    /// Fades a band's vertex alpha smoothly from its bottom edge to its top.
    internal sealed class SeasonFade : BaseMeshEffect
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || vh.currentVertCount == 0) return;
            Rect rect = graphic.rectTransform.rect;
            // An empty rect would divide by zero.
            if (rect.height <= 0f) return;
            UIVertex vertex = default;
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                vh.PopulateUIVertex(ref vertex, i);
                float v = Mathf.Clamp01((vertex.position.y - rect.yMin) / rect.height);
                // Smoothstep of the height: alpha is 0 at the bottom, full at the top, and half at
                // the middle (v 0.5 gives 0.5).
                vertex.color.a = (byte)Mathf.RoundToInt(vertex.color.a * v * v * (3f - 2f * v));
                vh.SetUIVertex(vertex, i);
            }
        }
    }
}
