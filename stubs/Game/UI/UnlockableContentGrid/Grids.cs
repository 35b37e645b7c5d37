// Stand-in for the game's unlockable-content grids: GridUI, its elements and the paint grid.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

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
        public int columns = 4, focused;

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
        public override object Select() => items.Count > 0 ? items[focused] : null;
    }
}
