// Stand-in for the game's menu elements: the draft's card elements (and the draft menu holding them) and the level cards.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game;
using Game.Levels;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.UI;

namespace Menus.UI
{
    public class ObstacleSelectionElement : MonoBehaviour
    {
        public TMP_Text nameLabel, descriptionLabel;
        public RawImage thumbnail;
        public int slot;
        public PlayerData selectedBy;

        public ObstacleDescription Description { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(int slotIndex, ObstacleDescription obstacleDescription, ObstacleAffixDescription affixDescription)
        {
            slot = slotIndex;
            Description = obstacleDescription;
            selectedBy = null;
            nameLabel.text = TextProcessor.Process(obstacleDescription.displayName);
            descriptionLabel.text = TextProcessor.Process(obstacleDescription.description);
            thumbnail.texture = obstacleDescription.thumbnail;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSelected(bool selected, PlayerData playerData)
        {
            selectedBy = selected ? playerData : null;
            thumbnail.color = selected ? playerData.primaryColor.Value : Color.white;
        }
    }

    // The draft: one element per card; each player takes one, then the game moves on to placement.
    public class ObstacleSelectionMenu : MonoBehaviour
    {
        public static ObstacleSelectionMenu instance;
        public GameObject root;
        public ObstacleSelectionElement elementPrefab;
        public List<ObstacleSelectionElement> elements = new List<ObstacleSelectionElement>();

        private void Awake() => instance = this;

        public void Show((int, ObstacleDescription)[] cards, (int, ObstacleAffixDescription)[] affixes)
        {
            foreach (var e in elements) if (e) Destroy(e.gameObject);
            elements.Clear();
            root.SetActive(true);
            for (int i = 0; i < cards.Length; i++)
            {
                if (!cards[i].Item2) continue;
                var e = Instantiate(elementPrefab, root.transform, false);
                e.Init(i, cards[i].Item2, affixes[i].Item2);
                elements.Add(e);
            }
        }

        public bool Pick(PlayerData player, int slot)
        {
            var e = elements.FirstOrDefault(x => x.slot == slot);
            if (!e || e.selectedBy || PickOf(player)) return false;
            e.SetSelected(true, player);
            if (GameManager.Players.All(p => PickOf(p) || elements.All(x => x.selectedBy))) GameManager.instance.OnSelectionDone();
            return true;
        }

        public ObstacleDescription PickOf(PlayerData player) => elements.FirstOrDefault(e => e.selectedBy == player)?.Description;

        public void Hide() => root.SetActive(false);
    }

    public class LevelSelectElement : MonoBehaviour
    {
        public Image surfaceSprite;
        public TMP_Text nameLabel;
        public Level level;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(Level level, LevelSelect levelSelect, bool isLocked)
        {
            this.level = level;
            nameLabel.text = level.name;
            if (!isLocked && level.biomeSurface && levelSelect.levelSelectUiElementValues.TryGetValue(level.biomeSurface, out var theme))
            {
                surfaceSprite.sprite = theme.cornerSprite;
                surfaceSprite.color = theme.cornerSpriteColor;
            }
        }
    }
}
