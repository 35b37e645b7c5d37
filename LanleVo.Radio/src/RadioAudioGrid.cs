/*
 * A three-column tile menu, placed inside the game's grid UI, for choosing a radio or horn sound
 * and changing related settings through RadioAudioService. Initialize builds the backing panel,
 * the heading and hint labels, and the scroll view once. Rebuild then refills the item list, where
 * each item holds a key, label, action and selected flag. It creates one tile per item, using the
 * game's content tile prefab when one was given, or plain Unity images and buttons otherwise. One
 * list serves both the sound choices and the settings page, switched by the settings flag. Pointer
 * and controller input end up in Hover and Activate, and Activate runs the item's action and then
 * rebuilds everything so labels show the new values.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UI.UnlockableContentGrid;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanleVo.Radio;

public sealed class RadioAudioGrid : GridUI
{
    /// <summary>
    /// One menu entry. The action runs when the entry is confirmed, and selected marks the current
    /// sound for highlighting.
    /// </summary>
    private sealed class Item { internal string key, label; internal Action action; internal bool selected; }
    private readonly List<Item> items = new List<Item>();
    /// <summary>
    /// Only one of the two tile lists is filled in a rebuild, depending on whether a prefab exists.
    /// In either case, list position equals item index.
    /// </summary>
    private readonly List<UnlockableContentGridElementUi> nativeTiles = new List<UnlockableContentGridElementUi>();
    private readonly List<Image> fallbackTiles = new List<Image>();
    private UnlockableContentGridElementUi prefab;
    private Player.PlayerData player;
    private bool horn, settings;
    /// <summary>
    /// focused indexes into items. lastSubmitFrame holds the frame of the last activation so a
    /// second one in the same frame is dropped.
    /// </summary>
    private int focused, lastSubmitFrame = -1;
    private ScrollRect scroll;
    private RectTransform viewport, content;
    private GridLayoutGroup layout;
    private TMP_Text heading, hint;
    /// <summary>
    /// While set, hover and activation are ignored.
    /// </summary>
    internal bool Locked;
    /// <summary>
    /// Shared by every grid instance and built only once.
    /// </summary>
    private static Sprite roundedBackground;

    /// <summary>
    /// Must run before anything appears. Rebuild and the dimension-change handler do nothing until
    /// IsInit is set at the end, and OnEnable only rebuilds after that.
    /// </summary>
    internal void Initialize(Player.PlayerData owner, bool isHorn, UnlockableContentGridElementUi template)
    {
        player = owner;
        horn = isHorn;
        prefab = template;

        // A rounded 9-slice backing panel; no scrollbar.
        var panel = new GameObject("Garage-style rounded panel", typeof(RectTransform), typeof(Image));
        panel.transform.SetParent(transform, false);
        // Putting the panel first makes it render behind the labels and scroll view added later.
        // Its offsets let it extend about 17 px past the grid's edges.
        panel.transform.SetAsFirstSibling();
        Place(panel.transform as RectTransform, Vector2.zero, Vector2.one,
              new Vector2(-17f, -18f), new Vector2(17f, 16f));
        var backing = panel.GetComponent<Image>();
        backing.sprite = RoundedBackground();
        backing.type = Image.Type.Sliced;
        backing.color = new Color(0.88f, 0.9f, 0.96f, 0.98f);
        // With raycasts off, clicks pass through the panel to the tiles.
        backing.raycastTarget = false;

        heading = Label(transform, "Selected sound", 22);
        Place(heading.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
              new Vector2(16f, -62f), new Vector2(-16f, -8f));
        hint = Label(transform, "Audio hint", 16);
        Place(hint.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f),
              new Vector2(16f, 4f), new Vector2(-16f, 38f));

        var viewGo = new GameObject("Audio scroll", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
        viewGo.transform.SetParent(transform, false);
        viewport = viewGo.transform as RectTransform;
        // The 44 px bottom inset leaves room for the hint (4 to 38 px), and the 68 px top inset
        // leaves room for the heading (-62 to -8 px).
        Place(viewport, Vector2.zero, Vector2.one, new Vector2(8f, 44f), new Vector2(-8f, -68f));
        // The image is fully transparent but still takes raycasts, so the scroll view can receive
        // pointer input over gaps between tiles.
        viewGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        content = new GameObject("Audio tile content", typeof(RectTransform), typeof(GridLayoutGroup)).GetComponent<RectTransform>();
        content.SetParent(viewport, false);
        // With top-stretched anchors and a top pivot, the content grows downward, and
        // anchoredPosition.y is the scroll offset from the top. Reveal depends on this.
        content.anchorMin = new Vector2(0f, 1f); content.anchorMax = Vector2.one; content.pivot = new Vector2(.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        layout = content.GetComponent<GridLayoutGroup>();
        layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        // Three columns are also assumed by Resize, Reveal and the Move call.
        layout.constraintCount = 3;
        layout.spacing = new Vector2(8f, 12f);
        layout.padding = new RectOffset { left = 8, right = 8, top = 10, bottom = 10 };
        layout.childAlignment = TextAnchor.UpperCenter;
        scroll = viewGo.GetComponent<ScrollRect>(); scroll.viewport = viewport; scroll.content = content;
        scroll.horizontal = false; scroll.vertical = true; scroll.scrollSensitivity = 25f;
        scroll.movementType = ScrollRect.MovementType.Clamped;

        IsInit = true;
        Rebuild();
    }

    internal void Bind(Player.PlayerData owner)
    {
        // Assigning the same owner does nothing. A new owner resets focus, leaves the settings
        // page and rebuilds.
        if (player != owner) { player = owner; focused = 0; settings = false; Rebuild(); }
    }

    /// <summary>
    /// This is null when no plugin instance exists. Every caller checks for that.
    /// </summary>
    private RadioAudioService Audio => RadioPlugin.Instance ? RadioPlugin.Instance.Radio : null;

    private void Add(string key, string text, Action action, bool selected = false)
    {
        items.Add(new Item { key = key, label = text, action = action, selected = selected });
    }

    private void Rebuild()
    {
        if (!IsInit || !content) return;
        // Destroy takes effect only at the end of the frame, so old tiles are deactivated first to
        // keep them out of this frame's layout and rendering.
        for (int i = content.childCount - 1; i >= 0; --i) { var child = content.GetChild(i).gameObject; child.SetActive(false); Destroy(child); }
        // Tiles are matched to items by index, so all three lists are cleared together.
        nativeTiles.Clear(); fallbackTiles.Clear(); items.Clear();

        RadioAudioService audio = Audio;
        // Without an owned player or an audio service, only the heading and hint change, and no
        // tiles are built. The item list stays empty.
        if (!player || !player.IsOwner || audio == null)
        {
            heading.text = "Join a lobby to choose your sounds"; hint.text = "Radio and Horn tabs appear beside the car customisations.";
            return;
        }
        if (settings)
        {
            Add("back", "Back to sounds", () => { settings = false; focused = 0; });
            if (horn)
            {
                // Horn volumes are integer percentages that step by 5. The grid itself applies no
                // bounds.
                Add("volume-", "Your horn −\n" + audio.OwnHornVolume(player) + "%", () => audio.SetOwnHornVolume(player, audio.OwnHornVolume(player) - 5));
                Add("volume+", "Your horn +\n" + audio.OwnHornVolume(player) + "%", () => audio.SetOwnHornVolume(player, audio.OwnHornVolume(player) + 5));
                Add("enabled", audio.HornsEnabled ? "Custom horns\nOn" : "Custom horns\nOff", () => audio.SetHornsEnabled(!audio.HornsEnabled));
                Add("others-", "Others' horns −\n" + audio.OtherHornVolume + "%", () => audio.SetOtherHornVolume(audio.OtherHornVolume - 5));
                Add("others+", "Others' horns +\n" + audio.OtherHornVolume + "%", () => audio.SetOtherHornVolume(audio.OtherHornVolume + 5));
            }
            else
            {
                // Radio volume is read as a fraction and shown as a percentage, so 0.75 displays
                // as 75%. ChangeVolume receives a ±5 delta rather than a new value.
                Add("volume-", "Your radio −\n" + Mathf.RoundToInt(audio.Volume(player) * 100f) + "%", () => audio.ChangeVolume(player, -5));
                Add("volume+", "Your radio +\n" + Mathf.RoundToInt(audio.Volume(player) * 100f) + "%", () => audio.ChangeVolume(player, 5));
                Add("enabled", audio.Enabled ? "Radio\nOn" : "Radio\nOff", () => audio.SetEnabled(!audio.Enabled));
                Add("others-", "Others' radios −\n" + audio.OtherRadioVolume + "%", () => audio.SetOtherRadioVolume(audio.OtherRadioVolume - 5));
                Add("others+", "Others' radios +\n" + audio.OtherRadioVolume + "%", () => audio.SetOtherRadioVolume(audio.OtherRadioVolume + 5));
                Add("playback", "Playback mode\n" + audio.PlaybackModeName(player), () => audio.CyclePlaybackMode(player));
                Add("playlist", "Playlist\n" + audio.PlaylistModeName(player), () => audio.CyclePlaylistMode(player));
                Add("popup", audio.ShowNowPlaying ? "Now Playing\nPopup On" : "Now Playing\nPopup Off", () => audio.ToggleNowPlaying());
                Add("mode", audio.Restart(player) ? "Restart on press" : "Resume on press", () => audio.ToggleResume(player));
            }
            Add("preview", "Preview", () => Preview());
            Add("stop", "Stop preview", () => audio.StopPreview());
            Add("refresh", "Refresh audio files", () => audio.Refresh());
        }
        else
        {
            // A null or empty hash means the stock sound is in use.
            string selected = horn ? audio.SelectedHornHash(player) : audio.Hash(player);
            // Stock is always added first, so it lands at index 0, which BuildTile labels "Stock"
            // outside settings. Choosing it passes an empty hash.
            Add("stock", horn ? "Normal game horn" : "Radio Off", () => { audio.StopPreview(); if (horn) audio.ChooseHorn(player, ""); else audio.Choose(player, ""); }, string.IsNullOrEmpty(selected));
            foreach (RadioTrack track in horn ? audio.hornTracks : audio.tracks)
            {
                RadioTrack sound = track;
                Add(sound.hash, Path.GetFileNameWithoutExtension(sound.file), () => {
                    if (horn) audio.ChooseHorn(player, sound.hash); else audio.Choose(player, sound.hash);
                    // Choosing a sound also previews it right away.
                    Preview();
                }, sound.hash == selected);
            }
            Add("settings", "Volume / settings", () => { settings = true; focused = 0; });
            Add("preview", "Preview", () => Preview());
            Add("refresh", "Refresh audio files", () => audio.Refresh());
        }

        for (int i = 0; i < items.Count; ++i) BuildTile(i);
        // This keeps focus valid when the list shrinks. For example, focus 6 with 4 items after a
        // refresh becomes 3, and an empty list gives 0.
        focused = Mathf.Clamp(focused, 0, Math.Max(0, items.Count - 1));
        Resize();
        RefreshStyles();
    }

    private void Preview()
    {
        RadioAudioService audio = Audio; if (audio == null || !player) return;
        if (horn) audio.PreviewHorn(player); else audio.Preview(player);
    }

    private void BuildTile(int index)
    {
        Item item = items[index];
        if (prefab)
        {
            var tile = Instantiate(prefab, content, false);
            tile.name = "Audio: " + item.key;
            tile.gameObject.SetActive(true);
            // The tile is initialised with a white colour, its index and a false flag.
            tile.Init(Color.white, index, false);
            tile.previewImage.texture = RadioIcons.Texture(horn);
            tile.previewImage.color = Color.white;
            tile.indexLabel.richText = false;
            // Outside settings, the first tile shows "Stock". Every other tile shows a 1-based
            // number, so index 2 shows "3".
            tile.indexLabel.text = index == 0 && !settings ? "Stock" : (index + 1).ToString();
            TMP_Text label = Label(tile.transform, item.label, 13);
            Place(label.rectTransform, Vector2.zero, new Vector2(1f, 0f), new Vector2(5f, 1f), new Vector2(-5f, 35f));
            label.alignment = TextAlignmentOptions.Center;

            UI.CustomButton button = tile.button;
            button.useLabel = false; button.useLocalizationString = false; button.useSounds = false;
            // Unity's own navigation is switched off. The grid moves focus itself through Move.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // Replacing each event drops any listeners the prefab carried, so only this grid's
            // handlers run.
            button.onSubmit = new UnityEngine.Events.UnityEvent();
            button.onEnter = new UnityEngine.Events.UnityEvent();
            button.onExit = new UnityEngine.Events.UnityEvent();
            button.onDown = new UnityEngine.Events.UnityEvent();
            button.onUp = new UnityEngine.Events.UnityEvent();
            // Pointer hover passes reveal as false, so hovering highlights a tile without
            // scrolling.
            button.onEnter.AddListener(() => Hover(index, false));
            // The captured index is valid until the next Rebuild replaces every tile.
            button.onSubmit.AddListener(() => Activate(index));
            nativeTiles.Add(tile);
            return;
        }

        var go = new GameObject("Audio: " + item.key, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(content, false);
        var image = go.GetComponent<Image>(); fallbackTiles.Add(image);
        var iconGo = new GameObject("Audio icon", typeof(RectTransform), typeof(RawImage));
        iconGo.transform.SetParent(go.transform, false);
        iconGo.GetComponent<RawImage>().texture = RadioIcons.Texture(horn);
        // The icon fills the upper 70% of the fallback tile, and the label fills the lower 30%.
        Place(iconGo.transform as RectTransform, new Vector2(0f, .3f), Vector2.one,
              new Vector2(12f, 0f), new Vector2(-12f, -12f));
        iconGo.GetComponent<RawImage>().raycastTarget = false;
        TMP_Text text = Label(go.transform, item.label, 18);
        Place(text.rectTransform, Vector2.zero, new Vector2(1f, .3f), new Vector2(6f, 3f), new Vector2(-6f, 0f));
        text.alignment = TextAlignmentOptions.Center;
        var fallbackButton = go.GetComponent<Button>();
        fallbackButton.navigation = new Navigation { mode = Navigation.Mode.None };
        fallbackButton.onClick.AddListener(() => Activate(index));
    }

    private static Sprite RoundedBackground()
    {
        if (roundedBackground) return roundedBackground;
        const int size = 96, radius = 35;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.name = "Radio garage-style panel";
        texture.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < size; ++y)
        {
            for (int x = 0; x < size; ++x)
            {
                float alpha = 1f;
                // Only pixels within radius of the texture's lower edge and near a side are faded.
                // All others stay fully opaque.
                if (y < radius && (x < radius || x >= size - radius))
                {
                    float cx = x < radius ? radius - .5f : size - radius - .5f;
                    float cy = radius - .5f;
                    float dx = x - cx, dy = y - cy;
                    // Alpha falls from 1 to 0 across one pixel at the circle's edge, giving
                    // antialiasing. A pixel 35 px from the centre gets 0.5, and the corner pixel
                    // at about 48.8 px gets 0.
                    alpha = Mathf.Clamp01(radius + .5f - Mathf.Sqrt(dx * dx + dy * dy));
                }
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        texture.Apply();
        // A 35 px border on every side matches the radius, so 9-slicing stretches only the middle
        // and leaves the corners intact.
        roundedBackground = Sprite.Create(texture, new Rect(0f, 0f, size, size),
            new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect,
            new Vector4(radius, radius, radius, radius));
        return roundedBackground;
    }

    private TMP_Text Label(Transform parent, string value, int size)
    {
        TMP_Text text;
        // Cloning the prefab's index label gives new labels the game's font and style. Otherwise a
        // bare TextMeshPro object is created.
        if (prefab && prefab.indexLabel) text = Instantiate(prefab.indexLabel, parent, false);
        else text = new GameObject("Radio label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        // Parenting is repeated here because a newly created GameObject has no parent yet.
        text.transform.SetParent(parent, false);
        text.fontSize = size; text.color = new Color(.30f, .34f, .48f);
        text.richText = false; text.raycastTarget = false; text.enableWordWrapping = true; text.text = value;
        // A label without a font falls back to TMP's default font asset.
        if (!text.font) text.font = TMP_Settings.defaultFontAsset;
        return text;
    }

    private static void Place(RectTransform rect, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
    {
        rect.anchorMin = min; rect.anchorMax = max; rect.pivot = new Vector2(.5f, .5f);
        rect.offsetMin = offsetMin; rect.offsetMax = offsetMax;
        // Scale and rotation are reset so a cloned object does not keep non-identity values from
        // its source.
        rect.localScale = Vector3.one; rect.localRotation = Quaternion.identity;
    }

    private void Resize()
    {
        if (!layout || !viewport) return;
        // For example, a 600 px viewport gives cells (600 - 48) / 3 = 184 px wide and 224.48 px
        // tall. Widths never go below 30 px.
        float width = Mathf.Max(30f, (viewport.rect.width - 48f) / 3f);
        layout.cellSize = new Vector2(width, width * 1.22f);
        // (count + 2) / 3 is the ceiling of the row count, so 7 items make 3 rows. The 20 px
        // covers top and bottom padding, and 12 px is the row spacing.
        content.sizeDelta = new Vector2(0f, 20f + ((items.Count + 2) / 3) * (layout.cellSize.y + 12f));
    }

    private void OnRectTransformDimensionsChange() { if (IsInit) Resize(); }

    private void Hover(int index, bool reveal)
    {
        // Hover also runs when a tile is entered by the pointer, so a locked grid ignores the
        // pointer too.
        if (Locked || player == null) return;
        focused = Mathf.Clamp(index, 0, Math.Max(0, items.Count - 1));
        RefreshStyles(); if (reveal) Reveal();
    }

    private void RefreshStyles()
    {
        // When a tile is both focused and selected, focus wins in the fallback colouring. Native
        // tiles get both flags and style themselves.
        for (int i = 0; i < nativeTiles.Count; ++i) nativeTiles[i].ChangeStyle(i == focused, items[i].selected, true);
        for (int i = 0; i < fallbackTiles.Count; ++i)
            fallbackTiles[i].color = i == focused ? new Color(.70f, .79f, 1f) : items[i].selected ? new Color(.96f, .77f, 1f) : new Color(.82f, .84f, .9f);
        if (Audio == null || player == null) return;
        heading.text = (horn ? "HORN" : "RADIO") + (settings ? " / SETTINGS" : "") + "\n" + (horn ? Audio.SelectedHornName(player) : Audio.SelectedName(player));
        // The hint repeats the focused item's label, with any line break included.
        hint.text = items.Count > 0 ? items[focused].label + "  ·  Confirm to select" : "Add MP3/WAV files, then refresh.";
        // An empty sound list overrides the hint with the folder to fill.
        if (!settings && (horn ? Audio.hornTracks.Count : Audio.tracks.Count) == 0)
            hint.text = "Add MP3/WAV files to " + (horn ? "horns/" : "music/") + ", then choose Refresh.";
    }

    private void Reveal()
    {
        if (!scroll || !content || !viewport) return;
        // The row is focused / 3, so focus 7 is row 2, and its top is 10 + 2 × (cell height + 12).
        float top = 10f + (focused / 3) * (layout.cellSize.y + 12f);
        float bottom = top + layout.cellSize.y, height = viewport.rect.height, y = content.anchoredPosition.y;
        // The view scrolls only as far as needed: up to the row's top, or down until its bottom
        // edge is visible.
        if (top < y) y = top; else if (bottom > y + height) y = bottom - height;
        // The offset stays between 0 and the content height minus the viewport height.
        content.anchoredPosition = new Vector2(0f, Mathf.Clamp(y, 0f, Mathf.Max(0f, content.sizeDelta.y - height)));
    }

    internal void FocusSelected()
    {
        if (!IsInit) return;
        if (!settings)
        {
            // The settings page has no selected items, so focus stays where it was there.
            int index = items.FindIndex(i => i.selected); if (index >= 0) focused = index;
        }
        RefreshStyles(); Reveal();
    }

    private void Activate(int index)
    {
        // If two input paths deliver one submit in the same frame, the action still runs only
        // once.
        if (Locked || player == null || !player.IsOwner || index < 0 || index >= items.Count || lastSubmitFrame == Time.frameCount) return;
        // The action may change settings or focus. Rebuild afterwards redraws labels so the new
        // values show.
        lastSubmitFrame = Time.frameCount; focused = index; items[index].action();
        Rebuild(); Reveal();
    }

    /// <summary>
    /// RadioUiRules.Move turns the current focus, item count, column count and a direction into a
    /// new index. The hover then scrolls that tile into view.
    /// </summary>
    private object Move(int x, int y) { Hover(RadioUiRules.Move(focused, items.Count, 3, x, y), true); return null; }
    public override object MoveRight() => Move(1, 0);
    public override object MoveLeft() => Move(-1, 0);
    public override object MoveUp() => Move(0, -1);
    public override object MoveDown() => Move(0, 1);
    public override object Select() { Activate(focused); return null; }

    /// <summary>
    /// Rebuilding on enable picks up changes made while the grid was hidden, then jumps to the
    /// current choice.
    /// </summary>
    private void OnEnable() { if (IsInit) { Rebuild(); FocusSelected(); } }
    /// <summary>
    /// Hiding the grid stops any preview that is playing.
    /// </summary>
    private void OnDisable() { if (Audio != null) Audio.StopPreview(); }
}
