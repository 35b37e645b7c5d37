/*
 * Builds two overlay UI elements at runtime. MenuAttribution creates its own persistent overlay
 * canvas holding a drawer in the top-right corner that shows attribution.txt in a clipped,
 * scrollable view. The drawer slides in and out over 0.22 s of real time and rereads the file each
 * time it opens. MenuModList polls for an existing scene label whose text holds a version marker.
 * It then adds a right-aligned list of loaded BepInEx plugins to that label's root canvas, copying
 * its styling, and exposes how far down the list reaches.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LanleVo.CustomMenu
{
    sealed class MenuAttribution : MonoBehaviour
    {
        string path;
        RectTransform drawer; TextMeshProUGUI arrow, body; ScrollRect scroll;
        /// <summary>
        /// expanded is the target state; progress runs from 0 (collapsed) to 1 (open) and is eased
        /// in Position.
        /// </summary>
        bool expanded; float progress;
        const float Width = 520f, Tab = 36f;
        /// <summary>
        /// Offset of the drawer's top edge below the screen top, in reference units; Position reads
        /// it every frame, so a change shows on the next Update.
        /// </summary>
        internal float Top = 122f;

        /// <summary>
        /// The host survives scene loads through DontDestroyOnLoad, and sorting order 100 draws it
        /// above overlay canvases with lower order. The scaler weighs width and height equally
        /// against 1920x1080, so every size below is in that reference space.
        /// </summary>
        internal static MenuAttribution Create(string assets)
        {
            var host = new GameObject("CustomMenuAttribution", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            DontDestroyOnLoad(host);
            var canvas = host.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 100;
            var scaler = host.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight; scaler.matchWidthOrHeight = .5f;
            var attribution = host.AddComponent<MenuAttribution>(); attribution.path = Path.Combine(assets, "attribution.txt"); attribution.Build(host.transform);
            return attribution;
        }

        /// <summary>
        /// Anchor and pivot sit at the parent's top-left, so position is the offset of the top-left
        /// corner and negative y moves down.
        /// </summary>
        static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent, false);
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0, 1); r.sizeDelta = size; r.anchoredPosition = position;
            return r;
        }
        static Image Background(RectTransform rect, Color color) { var image = rect.gameObject.AddComponent<Image>(); image.color = color; return image; }
        static TextMeshProUGUI Label(RectTransform rect, string text, float size, Color color)
        {
            var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            // Borrows the font of the first scene label that has one, so the drawer matches the
            // game's typeface; TMP's default font is the fallback. Rich text is off, so credit
            // text shows literally.
            foreach (var other in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>()) if (other != label && other.font != null && other.gameObject.scene.IsValid()) { label.font = other.font; break; }
            if (label.font == null) label.font = TMP_Settings.defaultFontAsset;
            label.text = text; label.fontSize = size; label.color = color; label.richText = false; label.raycastTarget = false;
            return label;
        }

        void Build(Transform parent)
        {
            drawer = Rect("MusicCreditsDrawer", parent, new Vector2(Width, 174), Vector2.zero);
            // Moves anchor and pivot to the canvas's top-right corner; Position slides the drawer
            // horizontally from there.
            drawer.anchorMin = drawer.anchorMax = drawer.pivot = new Vector2(1, 1);
            var button = Rect("ToggleMusicCredits", drawer, new Vector2(Tab, Tab), Vector2.zero); var tabButton = button.gameObject.AddComponent<Button>();
            tabButton.targetGraphic = Background(button, new Color(.06f, .12f, .17f, .96f));
            // With navigation off, keyboard or gamepad navigation never selects the tab.
            tabButton.navigation = new Navigation { mode = Navigation.Mode.None };
            var colors = tabButton.colors; colors.highlightedColor = new Color(.6f, .9f, 1); tabButton.colors = colors;
            // "<" marks the collapsed state; Toggle switches it to ">" while open.
            arrow = Label(Rect("Arrow", button, button.sizeDelta, Vector2.zero), "<", 24, Color.white); arrow.alignment = TextAlignmentOptions.Center;
            tabButton.onClick.AddListener(Toggle);
            var panel = Rect("MusicCredits", drawer, new Vector2(Width - Tab, 174), new Vector2(Tab, 0)); Background(panel, new Color(.035f, .065f, .09f, .95f));
            Label(Rect("Title", panel, new Vector2(440, 26), new Vector2(18, -12)), "MENU MUSIC", 16, new Color(.45f, .85f, .95f));
            // RectMask2D clips the credits to the 448x116 viewport until they are scrolled into
            // view.
            var clip = Rect("CreditsViewport", panel, new Vector2(448, 116), new Vector2(18, -46)); clip.gameObject.AddComponent<RectMask2D>();
            var text = Rect("CreditsText", clip, new Vector2(448, 116), Vector2.zero);
            body = Label(text, "", 18, Color.white); body.alignment = TextAlignmentOptions.TopLeft; body.enableWordWrapping = true; body.overflowMode = TextOverflowModes.Overflow;
            scroll = clip.gameObject.AddComponent<ScrollRect>(); scroll.viewport = clip; scroll.content = text; scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 24;
            // The clear Image gives the viewport a raycast target, so wheel and drag input
            // anywhere inside reaches the ScrollRect. Position runs once here so the drawer starts
            // collapsed before the first Update.
            Background(clip, Color.clear); Reload(); Position();
        }
        void Reload()
        {
            // A missing file shows a hint, a blank one a placeholder and a read error its message,
            // so the text is never empty.
            try { body.text = File.Exists(path) ? File.ReadAllText(path) : "Add music credits to Assets/attribution.txt."; if (string.IsNullOrWhiteSpace(body.text)) body.text = "No music attribution provided."; }
            catch (Exception e) { body.text = "Could not read attribution.txt: " + e.Message; }
            // Content height is the wrapped text's preferred height at width 448 plus 6, but at
            // least the viewport's 116, so scrolling only starts when the text is taller;
            // preferred 300 gives 306.
            body.rectTransform.sizeDelta = new Vector2(448, Mathf.Max(116, body.GetPreferredValues(body.text, 448, 0).y + 6));
            // 1 is the top of the content, so every reload starts at the first line.
            scroll.verticalNormalizedPosition = 1;
        }
        /// <summary>
        /// Rereading on each open shows edits to attribution.txt without a restart.
        /// </summary>
        void Toggle() { expanded = !expanded; if (expanded) Reload(); arrow.text = expanded ? ">" : "<"; }
        /// <summary>
        /// Each frame adds or subtracts unscaled delta / 0.22, clamped to [0, 1]. A full slide
        /// therefore takes 0.22 s of real time and still runs when the time scale is zero.
        /// </summary>
        void Update() { progress = Math.Max(0, Math.Min(1, progress + (expanded ? Time.unscaledDeltaTime : -Time.unscaledDeltaTime) / .22f)); Position(); }
        /// <summary>
        /// Smoothstep easing, x = -12 + 496·(1 - eased). Collapsed gives 484, leaving only the
        /// 36-unit tab of the 520-wide drawer on screen; open gives -12, a 12-unit margin; halfway
        /// gives 236.
        /// </summary>
        void Position() { var eased = progress * progress * (3 - 2 * progress); drawer.anchoredPosition = new Vector2(-12 + 496 * (1 - eased), -Top); }
    }

    sealed class MenuModList : MonoBehaviour
    {
        /// <summary>
        /// A non-null label means setup is done; retry throttles the scene search.
        /// </summary>
        TextMeshProUGUI label; float retry;
        /// <summary>
        /// Distance from the canvas top to the bottom of the list in that canvas's units; it stays
        /// 110 until the list is built.
        /// </summary>
        internal float Bottom { get; private set; } = 110;
        void Update()
        {
            // The search runs at most once per second of real time and stops once the label
            // exists.
            if (label || Time.unscaledTime < retry) return; retry = Time.unscaledTime + 1;
            // The first scene label with a canvas and text holding either marker supplies the
            // styling and the canvas to attach to.
            var version = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().FirstOrDefault(t => t && t.gameObject.scene.IsValid() && t.canvas && !string.IsNullOrEmpty(t.text) && (t.text.Contains("WindowsPlayer") || t.text.Contains("v_")));
            if (!version) return;
            var parent = version.canvas.rootCanvas.transform;
            var host = new GameObject("CustomMenuLoadedModVersions", typeof(RectTransform)); host.transform.SetParent(parent, false);
            label = host.AddComponent<TextMeshProUGUI>(); label.font = version.font; label.fontSharedMaterial = version.fontSharedMaterial; label.fontSize = version.fontSize; label.fontStyle = version.fontStyle; label.color = version.color;
            label.characterSpacing = version.characterSpacing; label.wordSpacing = version.wordSpacing; label.lineSpacing = version.lineSpacing;
            label.richText = false; label.raycastTarget = false; label.enableAutoSizing = false; label.enableWordWrapping = false; label.alignment = TextAlignmentOptions.TopRight;
            // One line per loaded plugin, sorted case-insensitively by name: the name, two spaces,
            // then "v" and the version.
            label.text = string.Join("\n", BepInEx.Unity.Mono.Bootstrap.UnityChainloader.Instance.Plugins.Values.OrderBy(p => p.Metadata.Name, StringComparer.OrdinalIgnoreCase).Select(p => p.Metadata.Name + "  v" + p.Metadata.Version));
            // Anchored top-right, 12 units in from both edges; the right alignment and disabled
            // wrapping make lines extend leftward inside the 750x800 box.
            var rect = label.rectTransform; rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one; rect.sizeDelta = new Vector2(750, 800); rect.anchoredPosition = new Vector2(-12, -12);
            // Source world scale divided by canvas world scale gives the list the version label's
            // on-screen size; source 0.5 under a canvas at 1 gives 0.5.
            var source = version.transform.lossyScale; var target = parent.lossyScale; rect.localScale = new Vector3(source.x / target.x, source.y / target.y, 1);
            // Preferred height is in local units, so it is scaled to canvas units, and the 12-unit
            // top margin is added.
            Bottom = 12 + label.preferredHeight * rect.localScale.y;
        }
        /// <summary>
        /// The label sits on another canvas, not under this object, so it has to be destroyed
        /// explicitly.
        /// </summary>
        void OnDestroy() { if (label) Destroy(label.gameObject); }
    }
}
