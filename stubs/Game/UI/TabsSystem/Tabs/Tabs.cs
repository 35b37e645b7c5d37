// Stand-in for the game's tab system: Tab and the group that selects one.
using System.Runtime.CompilerServices;
using TMPro;
using UI.VectorGraphics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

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
