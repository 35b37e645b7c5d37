// Stand-in for the game's garage selector: tabs over content grids for one player.
using System.Runtime.CompilerServices;
using Game.UnlockableContent;
using Player;
using UI.TabsSystem.Tabs;
using UI.UnlockableContentGrid;
using UnityEngine;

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
