/*
 * Adds Radio and Horn tabs to the garage customization selector. Each tab is built by cloning an
 * existing tab's header and pairing it with its own RadioAudioGrid, and both are appended to the
 * selector's tab array. Harmony patches send the selector's grid lookup, hover view, select, lock
 * and unlock to that grid whenever one of the new tabs is current. Other patches skip several
 * lobby input handlers while RadioMenu.BlockLobbyInput is set. Tab.Init is intercepted through the
 * static Labels map, so a tab's label must be registered before its Init runs. RadioGame reads
 * match state and players, and RadioIcons draws and caches the two tab icons pixel by pixel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.UnlockableContent;
using HarmonyLib;
using Menus;
using Menus.UI;
using Player;
using TMPro;
using UI;
using UI.TabsSystem.Tabs;
using UI.VectorGraphics;
using UI.UnlockableContentGrid;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanleVo.Radio {
/// <summary>
/// Placed on each cloned header so that a left click selects its tab; clicks with other mouse
/// buttons are ignored.
/// </summary>
public sealed class RadioTabPointer : MonoBehaviour, IPointerClickHandler {
 internal Action Clicked;
 public void OnPointerClick(PointerEventData data) { if (data.button == PointerEventData.InputButton.Left) Clicked?.Invoke(); }
}

public sealed class RadioCustomization : MonoBehaviour {
 UnlockablePlayerCustomizationSelector selector;
 Tab radioTab;
 Tab hornTab;
 RadioAudioGrid radio;
 RadioAudioGrid horns;
 readonly List<GameObject> headers = new List<GameObject>();
 /// <summary>
 /// Keyed by Tab reference so the Tab.Init prefix can recognise the created tabs; entries are
 /// removed in OnDestroy.
 /// </summary>
 internal static readonly Dictionary<Tab, string> Labels = new Dictionary<Tab, string>();
 internal PlayerData Player { get; private set; }
 /// <summary>
 /// Returns null unless the plugin, the selector, its tabs and an owning player all exist. The
 /// component is reused per selector. Install runs only while selector is still null, so a failed
 /// Install is retried on the next call. Later calls only rebind both grids to the new player.
 /// </summary>
 internal static RadioCustomization Attach(UnlockablePlayerCustomizationSelector selector, PlayerData player) {
  if (!RadioPlugin.Instance || !selector || !selector.tabs || !player || !player.IsOwner) return null;
  var c = selector.GetComponent<RadioCustomization>();
  if (!c) c = selector.gameObject.AddComponent<RadioCustomization>();
  c.Player = player;
  if (c.selector == null) c.Install(selector); else { c.radio.Bind(player); c.horns.Bind(player); }
  return c;
 }
 /// <summary>
 /// Maps the selector's current tab index to one of the two grids. It returns null for the game's
 /// own tabs or an out-of-range index; the object casts force reference comparison.
 /// </summary>
 internal RadioAudioGrid Current {
  get {
   if (!selector || !selector.tabs || selector.tabs.tabs == null) return null;
   var i = selector.tabs.CurrentTabIndex;
   if (i < 0 || i >= selector.tabs.tabs.Length) return null;
   var tab = selector.tabs.tabs[i];
   return (object)tab == radioTab ? radio : (object)tab == hornTab ? horns : null;
  }
 }
 void Install(UnlockablePlayerCustomizationSelector owner) {
  // The template must have its label, icon and container inside containerLayout, because FindClone
  // can only find the matching children inside the copied layout.
  var source = owner.tabs.tabs?.FirstOrDefault(t => t != null && t.container && t.containerLayout && t.headerLabel && t.iconHolder && t.root && t.headerLabel.transform.IsChildOf(t.containerLayout.transform) && t.iconHolder.transform.IsChildOf(t.containerLayout.transform) && t.container.transform.IsChildOf(t.containerLayout.transform));
  // Returning here leaves selector null, which is what makes Attach try again later.
  if (source == null || !owner.carPaintGrid || !owner.carPaintGrid.selectionGridElementPrefab) return;
  selector = owner;
  radioTab = CreateTab(source, "Radio", false, out radio);
  hornTab = CreateTab(source, "Horn", true, out horns);
  // Appending keeps the original tab indices unchanged; with three game tabs, Radio becomes index
  // 3 and Horn index 4.
  owner.tabs.tabs = owner.tabs.tabs.Concat(new[] { radioTab, hornTab }).ToArray();
  // Init runs after CreateTab has registered the labels, so the header prefix applies. Deselect
  // leaves both new tabs unselected at first.
  radioTab.Init(); hornTab.Init(); radioTab.Deselect(); hornTab.Deselect();
  RadioPlugin.Instance.Note("Garage Radio and Horn tabs attached for local driver " + Player.LocalIndex + ".");
 }
 /// <summary>
 /// Clones the template header as a sibling and builds a separate, initially inactive grid object
 /// next to the template's root with the same rect. It copies the styling into a new Tab and
 /// reroutes every input path on the clone to SelectTab.
 /// </summary>
 Tab CreateTab(Tab source, string title, bool horn, out RadioAudioGrid grid) {
  var go = Instantiate(source.containerLayout.gameObject, source.containerLayout.transform.parent, false);
  go.name = "LanleVo " + title + " tab";
  headers.Add(go);
  var label = FindClone(go.transform, source.containerLayout.transform, source.headerLabel.transform).GetComponent<TMP_Text>();
  var icon = FindClone(go.transform, source.containerLayout.transform, source.iconHolder.transform).GetComponent<Image>();
  // Rich text is turned off so the title renders literally, and the font size is capped at 26.
  label.richText = false; label.text = title; label.fontSize = Mathf.Min(label.fontSize, 26f);
  var gridObject = new GameObject("LanleVo " + title + " grid", typeof(RectTransform));
  gridObject.SetActive(false);
  gridObject.transform.SetParent(source.root.transform.parent, false);
  CopyRect(source.root.transform as RectTransform, gridObject.transform as RectTransform);
  grid = gridObject.AddComponent<RadioAudioGrid>();
  grid.Initialize(Player, horn, selector.carPaintGrid.selectionGridElementPrefab);
  var created = new Tab {
   headerName = source.headerName, icon = RadioIcons.Sprite(horn), defaultColor = source.defaultColor,
   selectedColor = source.selectedColor, defaultLabelColor = source.defaultLabelColor, selectedLabelColor = source.selectedLabelColor,
   iconColor = source.iconColor, defaultBorderRadius = source.defaultBorderRadius, selectedBorderRadius = source.selectedBorderRadius,
   headerLabel = label, iconHolder = icon, root = gridObject,
   container = FindClone(go.transform, source.containerLayout.transform, source.container.transform).GetComponent<GradientImageWithBorderRadius>(),
   containerLayout = go.GetComponent<LayoutElement>(), onSelect = new UnityEngine.Events.UnityEvent(), onDeselect = new UnityEngine.Events.UnityEvent()
  };
  Labels[created] = title;
  // Removing cloned EventTriggers and replacing every button event means no handler copied from
  // the template stays attached to the new header.
  foreach (var trigger in go.GetComponentsInChildren<EventTrigger>(true)) Destroy(trigger);
  go.AddComponent<RadioTabPointer>().Clicked = () => SelectTab(created);
  // The container must be a raycast target for RadioTabPointer to receive clicks.
  created.container.raycastTarget = true;
  foreach (var button in go.GetComponentsInChildren<CustomButton>(true)) {
   button.useLocalizationString = false; button.useLabel = false;
   button.onSubmit = new UnityEngine.Events.UnityEvent(); button.onEnter = new UnityEngine.Events.UnityEvent();
   button.onExit = new UnityEngine.Events.UnityEvent(); button.onDown = new UnityEngine.Events.UnityEvent(); button.onUp = new UnityEngine.Events.UnityEvent();
   button.onSubmit.AddListener(() => SelectTab(created));
  }
  foreach (var button in go.GetComponentsInChildren<Button>(true)) {
   button.onClick = new Button.ButtonClickedEvent();
   button.onClick.AddListener(() => SelectTab(created));
  }
  // A local copy is needed because a lambda cannot capture an out parameter.
  var targetGrid = grid;
  // Selecting the tab rebinds the grid to the current Player and then focuses its selected entry.
  created.onSelect.AddListener(() => { targetGrid.Bind(Player); targetGrid.FocusSelected(); });
  // Leaving either tab stops any audio preview.
  created.onDeselect.AddListener(() => { if (RadioPlugin.Instance) RadioPlugin.Instance.Radio.StopPreview(); });
  go.SetActive(true);
  return created;
 }
 /// <summary>
 /// Walks from original up to originalRoot, pushing sibling indices, then replays them downward
 /// from clone. If original is child 2 of child 0 of the root, the loop pushes 2 and then 0;
 /// popping gives 0 and then 2. The original must lie under originalRoot, and if it is the root
 /// itself the clone is returned.
 /// </summary>
 static Transform FindClone(Transform clone, Transform originalRoot, Transform original) {
  var stack = new Stack<int>();
  for (var t = original; t != originalRoot; t = t.parent) stack.Push(t.GetSiblingIndex());
  var result = clone;
  while (stack.Count > 0) result = result.GetChild(stack.Pop());
  return result;
 }
 void SelectTab(Tab tab) {
  // Tab changes are ignored while the menu is inactive, the player isn't the owner, or either grid
  // is locked.
  if (!selector || !selector.tabs || !Player || !Player.IsOwner || !selector.rootContainer || !selector.rootContainer.activeInHierarchy || radio.Locked || horns.Locked) return;
  var index = RadioUiRules.IndexOf(selector.tabs.tabs, tab);
  // IndexOf returning a negative index, meaning the tab isn't in the array, leaves the selection
  // unchanged.
  if (index >= 0) selector.tabs.Select(index);
 }
 /// <summary>
 /// Copies anchoring, position, size, rotation and scale; the parent is not changed.
 /// </summary>
 internal static void CopyRect(RectTransform from, RectTransform to) {
  to.anchorMin = from.anchorMin; to.anchorMax = from.anchorMax; to.pivot = from.pivot;
  to.anchoredPosition = from.anchoredPosition; to.sizeDelta = from.sizeDelta;
  to.localRotation = from.localRotation; to.localScale = from.localScale;
 }
 internal void SetLocked(bool value) { if (radio) radio.Locked = value; if (horns) horns.Locked = value; }
 /// <summary>
 /// Removes the Labels entries and destroys the grids and cloned headers this component created.
 /// </summary>
 void OnDestroy() {
  if (radioTab != null) Labels.Remove(radioTab);
  if (hornTab != null) Labels.Remove(hornTab);
  if (radio) Destroy(radio.gameObject);
  if (horns) Destroy(horns.gameObject);
  foreach (var header in headers) if (header) Destroy(header);
 }
}
/// <summary>
/// A Harmony prefix returning false skips the original method, so each of these lobby handlers does
/// nothing while BlockLobbyInput is true.
/// </summary>
[HarmonyPatch(typeof(LobbyMenu), nameof(LobbyMenu.ToggleReady))] internal static class RadioFallbackReadyPatch { [HarmonyPrefix] static bool Prefix() => !RadioMenu.BlockLobbyInput; }
[HarmonyPatch(typeof(LobbyMenu), nameof(LobbyMenu.QuitLobbyStartedUpdate))] internal static class RadioFallbackQuitStartPatch { [HarmonyPrefix] static bool Prefix() => !RadioMenu.BlockLobbyInput; }
[HarmonyPatch(typeof(LobbyMenu), nameof(LobbyMenu.QuitLobby))] internal static class RadioFallbackQuitPatch { [HarmonyPrefix] static bool Prefix() => !RadioMenu.BlockLobbyInput; }
[HarmonyPatch(typeof(PlayerInLobby), "OnPlayerNavigate")] internal static class RadioFallbackNavigatePatch { [HarmonyPrefix] static bool Prefix() => !RadioMenu.BlockLobbyInput; }
[HarmonyPatch(typeof(PlayerInLobby), "OnPlayerNavigateTabs")] internal static class RadioFallbackTabsPatch { [HarmonyPrefix] static bool Prefix() => !RadioMenu.BlockLobbyInput; }
[HarmonyPatch(typeof(PlayerInLobby), "OnPlayerValidate")] internal static class RadioFallbackSubmitPatch { [HarmonyPrefix] static bool Prefix() => !RadioMenu.BlockLobbyInput; }

/// <summary>
/// The selector's first Init argument is passed on as the player to attach for.
/// </summary>
[HarmonyPatch(typeof(UnlockablePlayerCustomizationSelector), nameof(UnlockablePlayerCustomizationSelector.Init))]
internal static class RadioGarageInitPatch { [HarmonyPostfix] static void Postfix(UnlockablePlayerCustomizationSelector __instance, PlayerData __0) => RadioCustomization.Attach(__instance, __0); }
[HarmonyPatch(typeof(Tab), "Init")] internal static class RadioGarageHeaderPatch {
 /// <summary>
 /// For registered tabs, only the label and icon are set and the game's Init is skipped; other tabs
 /// initialise normally.
 /// </summary>
 [HarmonyPrefix] static bool Prefix(Tab __instance) { if (!RadioCustomization.Labels.TryGetValue(__instance, out var label)) return true; __instance.headerLabel.text = label; __instance.iconHolder.sprite = __instance.icon; __instance.iconHolder.enabled = true; return false; }
}
[HarmonyPatch(typeof(UnlockablePlayerCustomizationSelector), nameof(UnlockablePlayerCustomizationSelector.GetGridFromTab))]
internal static class RadioGarageGridPatch {
 /// <summary>
 /// Running last lets this postfix override any earlier postfix that set the result, but only while
 /// a custom tab is current.
 /// </summary>
 [HarmonyPostfix, HarmonyPriority(Priority.Last)] static void Postfix(UnlockablePlayerCustomizationSelector __instance, ref GridUI __result) { var c = __instance.GetComponent<RadioCustomization>(); var g = c ? c.Current : null; if (g) __result = g; }
}
[HarmonyPatch(typeof(UnlockablePlayerCustomizationSelector), "UpdateGridHoveredView")]
internal static class RadioGarageHoveredPatch {
 /// <summary>
 /// On a custom tab, the grid's selected entry is focused and an empty tuple is returned instead of
 /// running the game's hover logic.
 /// </summary>
 [HarmonyPrefix, HarmonyPriority(Priority.First)] static bool Prefix(UnlockablePlayerCustomizationSelector __instance, ref (UnlockableContent.UnlockableContentType, object) __result) { var c = __instance.GetComponent<RadioCustomization>(); var g = c ? c.Current : null; if (!g) return true; g.FocusSelected(); __result = (default, null); return false; }
}
[HarmonyPatch(typeof(UnlockablePlayerCustomizationSelector), nameof(UnlockablePlayerCustomizationSelector.Select))]
internal static class RadioGarageSelectPatch {
 /// <summary>
 /// On a custom tab, the grid handles selection and the original method is skipped with a null
 /// result.
 /// </summary>
 [HarmonyPrefix, HarmonyPriority(Priority.First)] static bool Prefix(UnlockablePlayerCustomizationSelector __instance, ref object __result) { var c = __instance.GetComponent<RadioCustomization>(); var g = c ? c.Current : null; if (!g) return true; g.Select(); __result = null; return false; }
}
[HarmonyPatch(typeof(UnlockablePlayerCustomizationSelector), nameof(UnlockablePlayerCustomizationSelector.LockView))]
internal static class RadioGarageLockPatch { [HarmonyPostfix] static void Postfix(UnlockablePlayerCustomizationSelector __instance) { var c = __instance.GetComponent<RadioCustomization>(); if (c) c.SetLocked(true); } }
[HarmonyPatch(typeof(UnlockablePlayerCustomizationSelector), "Unlock")]
internal static class RadioGarageUnlockPatch { [HarmonyPostfix] static void Postfix(UnlockablePlayerCustomizationSelector __instance) { var c = __instance.GetComponent<RadioCustomization>(); if (c) c.SetLocked(false); } }

internal static class RadioGame {
 /// <summary>
 /// Returns false with a default state when the manager, its network variables or the state
 /// variable is missing.
 /// </summary>
 internal static bool TryGetState(out Game.GameManager.GameState state) { state = default; var gm = Game.GameManager.instance; if (!gm || !gm.networkVariables || gm.networkVariables.state == null) return false; state = gm.networkVariables.state.Value; return true; }
 internal static bool IsState(Game.GameManager.GameState state) => TryGetState(out var s) && s == state;
 /// <summary>
 /// Falls back to an empty sequence so callers can enumerate without null checks.
 /// </summary>
 internal static IEnumerable<PlayerData> Players { get { var pm = Game.PlayerManager.instance; return pm && pm.players != null ? (IEnumerable<PlayerData>)pm.players : Array.Empty<PlayerData>(); } }
}

internal static class RadioIcons {
 /// <summary>
 /// Index 0 caches the radio icon and index 1 the horn; both are built lazily.
 /// </summary>
 static readonly Texture2D[] textures = new Texture2D[2];
 static readonly Sprite[] sprites = new Sprite[2];
 internal static Texture2D Texture(bool horn) {
  var index = horn ? 1 : 0;
  if (textures[index]) return textures[index];
  // The texture is 128 by 128 RGBA with no mipmaps.
  var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = horn ? "Custom horn icon" : "Accelerator radio icon" };
  var pixels = new Color[128 * 128];
  // Pixels are stored row-major at y*128+x, and later assignments in each branch paint over
  // earlier ones.
  for (var y = 0; y < 128; y++) for (var x = 0; x < 128; x++) {
   var color = Color.clear;
   if (horn) {
    // The flare widens by 0.65 per pixel from x=40, so at x=60 the tube spans y 32 to 95. The navy
    // shape is three pixels larger on each side and acts as an outline.
    var tube = (x >= 19 && x <= 43 && y >= 45 && y <= 82) || (x >= 40 && x <= 77 && y >= 45f - (x - 40) * 0.65f && y <= 82f + (x - 40) * 0.65f);
    var navy = (x >= 16 && x <= 46 && y >= 42 && y <= 85) || (x >= 37 && x <= 80 && y >= 42f - (x - 40) * 0.65f && y <= 85f + (x - 40) * 0.65f);
    var ring = Mathf.Sqrt((x - 65) * (x - 65) + (y - 64) * (y - 64));
    // Two bands within 3 pixels of radius 30 and 43 around (65,64), kept only right of x=84 and
    // between y 28 and 100.
    var badge = x > 84 && ((Mathf.Abs(ring - 30) < 3 || Mathf.Abs(ring - 43) < 3) && y > 28 && y < 100);
    if (navy) color = new Color(0.17f, 0.19f, 0.29f);
    if (tube) color = new Color(0.67f, 0.70f, 0.82f);
    if (badge) color = new Color(1f, 0.76f, 0.19f);
   } else {
    // Painted as a navy body, then a lighter display inset by five pixels, then a bar, a dial, a
    // yellow block and a slanted stroke, in that order.
    var body = x >= 20 && x <= 108 && y >= 27 && y <= 92;
    var display = x >= 25 && x <= 103 && y >= 32 && y <= 87;
    if (body) color = new Color(0.17f, 0.19f, 0.29f);
    if (display) color = new Color(0.67f, 0.70f, 0.85f);
    if (x > 31 && x < 72 && y > 66 && y < 80) color = new Color(0.91f, 0.94f, 1f);
    if (Mathf.Sqrt((x - 50) * (x - 50) + (y - 48) * (y - 48)) < 13) color = new Color(0.22f, 0.25f, 0.40f);
    if (x > 82 && x < 96 && y > 38 && y < 56) color = new Color(1f, 0.76f, 0.19f);
    if (Line(x, y, 33, 92, 76, 115, 3)) color = new Color(0.17f, 0.19f, 0.29f);
   }
   pixels[y * 128 + x] = color;
  }
  t.SetPixels(pixels); t.Apply(); textures[index] = t; return t;
 }
 /// <summary>
 /// Projects the point onto segment AB, clamps the fraction to 0..1 so the nearest point stays on
 /// the segment, and compares the squared distance with radius squared.
 /// </summary>
 static bool Line(float x, float y, float ax, float ay, float bx, float by, float radius) {
  var px = bx - ax; var py = by - ay; var length2 = px * px + py * py;
  var t = Mathf.Clamp01(((x - ax) * px + (y - ay) * py) / length2);
  var dx = x - ax - t * px; var dy = y - ay - t * py;
  return dx * dx + dy * dy < radius * radius;
 }
 /// <summary>
 /// The sprite covers the whole texture with a centred pivot and is cached per icon kind.
 /// </summary>
 internal static Sprite Sprite(bool horn) { var i = horn ? 1 : 0; if (!sprites[i]) sprites[i] = UnityEngine.Sprite.Create(Texture(horn), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f)); return sprites[i]; }
 /// <summary>
 /// Destroys both cached sprites and textures and clears the slots, so the next request builds them
 /// again.
 /// </summary>
 internal static void Dispose() { for (var i = 0; i < 2; i++) { if (sprites[i]) UnityEngine.Object.Destroy(sprites[i]); if (textures[i]) UnityEngine.Object.Destroy(textures[i]); sprites[i] = null; textures[i] = null; } }
}
}
