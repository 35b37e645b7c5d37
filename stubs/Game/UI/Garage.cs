// Stand-in for the game's garage UI: tabs, unlockable-content grids, the customisation selector, custom buttons and text helpers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.UnlockableContent;
using Player;
using TMPro;
using UI;
using UI.TabsSystem.Tabs;
using UI.UnlockableContentGrid;
using UI.VectorGraphics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Game.UnlockableContent
{
    // A paint, horn or other item a player can unlock in the garage.
    public class UnlockableContent : ScriptableObject
    {
        public enum UnlockableContentType { CarPaint, Horn, Hat }

        public UnlockableContentType type;
        public Color color = Color.white;
    }
}

namespace UI
{
    public class CustomButton : Selectable
    {
        public bool useLabel = true, useLocalizationString = true, useSounds = true;
        public UnityEvent onSubmit = new UnityEvent(), onEnter = new UnityEvent(), onExit = new UnityEvent(), onDown = new UnityEvent(), onUp = new UnityEvent();
    }

    public static class TextProcessor
    {
        // The localized text with the game's custom tags opened.
        public static string Process(LocalizedString text)
        {
            var s = text == null ? "" : text.GetLocalizedString() ?? "";
            foreach (var tag in Utils.CustomTmpTags.tagToOpenValue) s = s.Replace(tag.Key, tag.Value);
            return s;
        }
    }
}

namespace UI.VectorGraphics
{
    public class GradientImageWithBorderRadius : Image
    {
        public float borderRadius;
    }
}

namespace UI.TabsSystem.Tabs
{
    public class Tab
    {
        public string headerName;
        public Sprite icon;
        public Color defaultColor = Color.gray, selectedColor = Color.white, defaultLabelColor = Color.white, selectedLabelColor = Color.black, iconColor = Color.white;
        public float defaultBorderRadius = 4f, selectedBorderRadius = 8f;
        public TMP_Text headerLabel;
        public Image iconHolder;
        public GameObject root;
        public GradientImageWithBorderRadius container;
        public LayoutElement containerLayout;
        public UnityEvent onSelect = new UnityEvent(), onDeselect = new UnityEvent();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()
        {
            if (headerLabel) headerLabel.text = headerName;
            if (iconHolder) { iconHolder.sprite = icon; iconHolder.color = iconColor; }
        }

        public void Select()
        {
            if (root) root.SetActive(true);
            if (container) container.color = selectedColor;
            if (headerLabel) headerLabel.color = selectedLabelColor;
            onSelect?.Invoke();
        }

        public void Deselect()
        {
            if (root) root.SetActive(false);
            if (container) container.color = defaultColor;
            if (headerLabel) headerLabel.color = defaultLabelColor;
            onDeselect?.Invoke();
        }
    }

    public class TabGroup : MonoBehaviour
    {
        public Tab[] tabs { get; set; } = new Tab[0];
        public int CurrentTabIndex { get; private set; }

        public void Select(int index)
        {
            if (index < 0 || index >= tabs.Length) return;
            if (CurrentTabIndex < tabs.Length && CurrentTabIndex != index) tabs[CurrentTabIndex].Deselect();
            CurrentTabIndex = index;
            tabs[index].Select();
        }
    }
}

namespace UI.UnlockableContentGrid
{
    public abstract class GridUI : MonoBehaviour
    {
        public bool IsInit { get; protected set; }

        public abstract object MoveRight();
        public abstract object MoveLeft();
        public abstract object MoveUp();
        public abstract object MoveDown();
        public abstract object Select();
    }

    public class UnlockableContentGridElementUi : MonoBehaviour
    {
        public RawImage previewImage;
        public TextMeshProUGUI indexLabel;
        public CustomButton button;
        public Image background;

        public void Init(Color color, int index, bool locked)
        {
            previewImage.color = color;
            indexLabel.text = (index + 1).ToString();
            button.interactable = !locked;
        }

        public void ChangeStyle(bool focused, bool selected, bool unlocked) =>
            background.color = selected ? Color.white : focused ? Color.gray : unlocked ? Color.black : Color.clear;
    }

    // A grid of unlockable items, `columns` wide; moving returns the focused item.
    public class UnlockableContentGridUi : GridUI
    {
        public UnlockableContentGridElementUi selectionGridElementPrefab;
        public List<Game.UnlockableContent.UnlockableContent> items = new List<Game.UnlockableContent.UnlockableContent>();
        public int columns = 4, focused, selected;

        public void Init(List<Game.UnlockableContent.UnlockableContent> content)
        {
            items = content;
            IsInit = true;
        }

        object Move(int dx, int dy)
        {
            if (items.Count == 0) return null;
            focused = Mathf.Clamp(focused + dx + dy * columns, 0, items.Count - 1);
            return items[focused];
        }

        public override object MoveRight() => Move(1, 0);
        public override object MoveLeft() => Move(-1, 0);
        public override object MoveUp() => Move(0, -1);
        public override object MoveDown() => Move(0, 1);
        public override object Select() { selected = focused; return items.Count > 0 ? items[focused] : null; }
    }
}

namespace Menus.UI
{
    // A player's garage: tabs over content grids (car paints first).
    public class UnlockablePlayerCustomizationSelector : MonoBehaviour
    {
        public TabGroup tabs;
        public UnlockableContentGridUi carPaintGrid;
        public GameObject rootContainer;
        public PlayerData playerData;
        public bool locked;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(PlayerData player)
        {
            playerData = player;
            rootContainer.SetActive(true);
            foreach (var t in tabs.tabs) t.Init();
            tabs.Select(0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GridUI GetGridFromTab(int tabIndex) => tabIndex >= 0 && tabIndex < tabs.tabs.Length && tabs.tabs[tabIndex].root ? tabs.tabs[tabIndex].root.GetComponent<GridUI>() : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public (UnlockableContent.UnlockableContentType, object) UpdateGridHoveredView(GridUI grid)
        {
            var item = grid is UnlockableContentGridUi g && g.items.Count > 0 ? g.items[g.focused] : null;
            return (item ? item.type : default, item);
        }

        // The focused item of the grid becomes the player's; a paint recolours the car.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Select(GridUI grid)
        {
            if (locked || !grid) return null;
            var picked = grid.Select();
            if (picked is UnlockableContent paint && paint.type == UnlockableContent.UnlockableContentType.CarPaint && playerData)
                playerData.primaryColor.Value = paint.color;
            return picked;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LockView(bool instant) => locked = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Unlock(bool instant) => locked = false;
    }
}
