/*
 * Once bound to a score row, the layout moves the row's label holder up above the checkpoint
 * indicators on every frame. It then splits the holder's height among the bound labels directly
 * beneath it. Each label saves its layout element, text sizing and child rect settings when bound,
 * stretches those children to fill, and then takes a slot height from Refresh through Fit. Restore
 * writes back every saved value. Fit relies on the layout and label that Bind sets, so Bind must
 * come first.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.UI;

namespace LanleVo.FastIntermissions
{
    // Stacks the bound labels on separate full-width lines below the checkpoint
    // indicators and sizes their text to the height that is available.
    internal sealed class FastNativeScoreLayout : MonoBehaviour
    {
        internal bool longSequence;

        /// <summary>
        /// Reused buffer for GetWorldCorners, so Refresh allocates no new corner array.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private PlayerScoreElement row;
        /// <summary>
        /// Largest label count seen since the list was last empty. Slots stay sized for that count
        /// when labels are hidden, and it drops back to zero once no label qualifies.
        /// </summary>
        private int peakCount;

        internal void Bind(PlayerScoreElement value)
        {
            row = value;
            VerticalLayoutGroup group = row.labelsHolder.GetComponent<VerticalLayoutGroup>();
            if (group != null)
            {
                // This 6-unit spacing equals the gap constant Refresh subtracts when dividing the
                // height.
                group.spacing = 6f;
                group.childControlHeight = true;
                group.childForceExpandHeight = false;
                group.childAlignment = TextAnchor.MiddleCenter;
            }
            // Lays out once straight away instead of waiting for the next LateUpdate.
            Refresh();
        }

        private void LateUpdate()
        {
            Refresh();
        }

        internal void Refresh()
        {
            // Nothing is laid out until Bind has set the row.
            if (row == null) return;
            RectTransform target = row.labelsHolder;
            Transform parent = target.parent;
            if (row.checkPointIndicatorsHolder != null && parent != null)
            {
                row.checkPointIndicatorsHolder.GetWorldCorners(corners);
                // Both edges are measured in the parent's local space so they can be compared: the
                // top of the indicators here, the bottom of the holder next.
                float highest = corners.Max(point => parent.InverseTransformPoint(point).y);
                target.GetWorldCorners(corners);
                float lowest = corners.Min(point => parent.InverseTransformPoint(point).y);
                // Example: indicators topping out at 40 and a holder bottom at 30 give a shift of
                // 40 + 12 - 30 = 22, leaving a 12-unit gap. Shifts of 0.1 or less, negative ones
                // included, are ignored, so the holder only ever moves up.
                float shift = highest + 12f - lowest;
                if (shift > 0.1f) target.offsetMin += new Vector2(0f, shift);
            }

            // Counts only bound, active, direct children; nested labels are left out.
            FastNativeScoreLabel[] labels = GetComponentsInChildren<FastNativeScoreLabel>()
                .Where(state => state.bound &&
                    state.transform.parent == transform &&
                    state.gameObject.activeInHierarchy)
                .ToArray();
            if (labels.Length == 0)
            {
                peakCount = 0;
                return;
            }

            peakCount = Mathf.Max(peakCount, labels.Length);
            const float gap = 6f;
            // Example: a height of 200 with a peak of 3 gives (200 - 12) / 3 ≈ 62.7, clamped to
            // 60. A height of 100 with 10 labels gives 4.6, raised to 20, so the stack can overrun
            // the holder.
            float height = Mathf.Clamp((target.rect.height - gap * (peakCount - 1)) / peakCount, 20f, 60f);
            bool changed = false;
            foreach (FastNativeScoreLabel label in labels)
                changed |= label.Fit(height);
            // The layout is rebuilt only when a label's height or font cap actually changed.
            if (changed) LayoutRebuilder.ForceRebuildLayoutImmediate(target);
        }
    }

    internal sealed class FastNativeScoreLabel : MonoBehaviour
    {
        /// <summary>
        /// Placement of one child rect before Bind stretched it, kept for Restore.
        /// </summary>
        private struct RectSnapshot
        {
            internal RectTransform rect;
            internal Vector2 anchorMin;
            internal Vector2 anchorMax;
            internal Vector2 offsetMin;
            internal Vector2 offsetMax;
        }

        private readonly List<RectSnapshot> rects = new List<RectSnapshot>();
        internal bool bound;
        private FloatingTextLabel label;
        private LayoutElement layout;
        private float minHeight;
        private float preferredHeight;
        private float flexibleHeight;
        private float fontSize;
        private float fontMin;
        private float fontMax;
        private bool autoSize;

        internal void Bind(FloatingTextLabel value)
        {
            // Rebinding first restores the earlier label, so its snapshot is not overwritten.
            if (bound) Restore();
            label = value;
            layout = GetComponent<LayoutElement>();
            if (layout == null) layout = gameObject.AddComponent<LayoutElement>();
            minHeight = layout.minHeight;
            preferredHeight = layout.preferredHeight;
            flexibleHeight = layout.flexibleHeight;
            TMP_Text text = label.label;
            fontSize = text.fontSize;
            fontMin = text.fontSizeMin;
            fontMax = text.fontSizeMax;
            autoSize = text.enableAutoSizing;

            // Inactive children are included too; the container itself is skipped and keeps its
            // anchors.
            foreach (RectTransform rect in label.mainContainer.GetComponentsInChildren<RectTransform>(true))
            {
                if (rect == label.mainContainer) continue;
                rects.Add(new RectSnapshot
                {
                    rect = rect,
                    anchorMin = rect.anchorMin,
                    anchorMax = rect.anchorMax,
                    offsetMin = rect.offsetMin,
                    offsetMax = rect.offsetMax
                });
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                // The text rect is inset 8 units on the left and right, while every other child
                // fills the container exactly.
                rect.offsetMin = rect == text.rectTransform ? new Vector2(8f, 0f) : Vector2.zero;
                rect.offsetMax = rect == text.rectTransform ? new Vector2(-8f, 0f) : Vector2.zero;
            }
            text.enableAutoSizing = true;
            text.fontSizeMin = 16f;
            bound = true;
        }

        internal bool Fit(float height)
        {
            // Example: a 60 slot gives a cap of 34 and a 20 slot gives 16, which matches the
            // minimum font size set in Bind.
            float desired = Mathf.Clamp(height - 8f, 16f, 34f);
            // Checked before assigning, so the return value reports whether this call changed
            // anything.
            bool changed = Mathf.Abs(layout.preferredHeight - height) > 0.1f ||
                Mathf.Abs(label.label.fontSizeMax - desired) > 0.1f;
            layout.minHeight = height;
            layout.preferredHeight = height;
            layout.flexibleHeight = 0f;
            label.label.fontSizeMax = desired;
            return changed;
        }

        internal void Restore()
        {
            // A second call after a restore does nothing.
            if (!bound || label == null) return;
            layout.minHeight = minHeight;
            layout.preferredHeight = preferredHeight;
            layout.flexibleHeight = flexibleHeight;
            label.label.enableAutoSizing = autoSize;
            label.label.fontSizeMin = fontMin;
            label.label.fontSizeMax = fontMax;
            label.label.fontSize = fontSize;
            foreach (RectSnapshot state in rects)
            {
                if (state.rect == null) continue;
                state.rect.anchorMin = state.anchorMin;
                state.rect.anchorMax = state.anchorMax;
                state.rect.offsetMin = state.offsetMin;
                state.rect.offsetMax = state.offsetMax;
            }
            // Clearing the snapshots lets the next Bind record fresh ones.
            rects.Clear();
            bound = false;
        }
    }
}
