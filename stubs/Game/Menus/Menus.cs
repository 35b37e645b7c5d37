// Stand-in for the game's menus: main menu, lobby, level select and the in-game overlay (transitions, final results).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game;
using Game.Levels;
using Menus.UI;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using World;

namespace Menus
{
    public class MainMenu : MonoBehaviour
    {
        public TMP_Text versionLabel;
    }

    public class LobbyMenu : MonoBehaviour
    {
        public static LobbyMenu instance;
        public List<PlayerInLobby> players = new List<PlayerInLobby>();
        public float quitHold, quitHoldDuration = 1f;
        public bool quit;

        private void Awake() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleReady(PlayerInLobby player) => player.ready = !player.ready;

        // Holding quit for quitHoldDuration leaves the lobby.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QuitLobbyStartedUpdate()
        {
            quitHold += Time.deltaTime;
            if (quitHold >= quitHoldDuration) QuitLobby();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QuitLobby()
        {
            quitHold = 0f;
            quit = true;
        }
    }

    // A player's slot in the lobby: its garage selector, driven by that player's navigation.
    public class PlayerInLobby : MonoBehaviour
    {
        public PlayerData playerData;
        public UnlockablePlayerCustomizationSelector selector;
        public bool ready;

        // The player's own device drives its slot: arrows / d-pad move in the grid, Q / E or the shoulders switch tabs,
        // Enter / south selects, Space / start toggles ready, Escape / east held quits the lobby.
        private void Update()
        {
            var lobby = LobbyMenu.instance;
            var k = playerData ? playerData.device as Keyboard : null;
            var g = playerData ? playerData.device as Gamepad : null;
            if (!lobby || k == null && g == null) return;
            ButtonControl Pick(Key key, ButtonControl pad) => k != null ? k[key] : pad;
            var (right, left, up, down) = (Pick(Key.RightArrow, g?.dpad.right), Pick(Key.LeftArrow, g?.dpad.left), Pick(Key.UpArrow, g?.dpad.up), Pick(Key.DownArrow, g?.dpad.down));
            if (right.wasPressedThisFrame || left.wasPressedThisFrame || up.wasPressedThisFrame || down.wasPressedThisFrame)
                OnPlayerNavigate(new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue()));
            if (Pick(Key.Q, g?.leftShoulder).wasPressedThisFrame) OnPlayerNavigateTabs(-1);
            if (Pick(Key.E, g?.rightShoulder).wasPressedThisFrame) OnPlayerNavigateTabs(1);
            if (Pick(Key.Enter, g?.buttonSouth).wasPressedThisFrame) OnPlayerValidate();
            if (Pick(Key.Space, g?.startButton).wasPressedThisFrame) lobby.ToggleReady(this);
            var back = Pick(Key.Escape, g?.buttonEast);
            if (back.isPressed) lobby.QuitLobbyStartedUpdate();
            else if (back.wasReleasedThisFrame) lobby.quitHold = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPlayerNavigate(Vector2 direction)
        {
            var grid = selector ? selector.GetGridFromTab(selector.tabs.CurrentTabIndex) : null;
            if (!grid) return;
            if (direction.x > 0.5f) grid.MoveRight();
            else if (direction.x < -0.5f) grid.MoveLeft();
            else if (direction.y > 0.5f) grid.MoveUp();
            else if (direction.y < -0.5f) grid.MoveDown();
        }

        // A new tab shows its grid's hovered item.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPlayerNavigateTabs(int direction)
        {
            if (!selector || selector.tabs.tabs.Length == 0) return;
            int n = selector.tabs.tabs.Length;
            selector.tabs.Select(((selector.tabs.CurrentTabIndex + direction) % n + n) % n);
            selector.UpdateGridHoveredView(selector.GetGridFromTab(selector.tabs.CurrentTabIndex));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPlayerValidate()
        {
            if (selector) selector.Select(selector.GetGridFromTab(selector.tabs.CurrentTabIndex));
        }
    }

    public class LevelSelect : MonoBehaviour
    {
        [Serializable]
        public class LevelSelectSurfaceUiElementValues
        {
            public Sprite meshPreviewContainerSprite, cornerSprite;
            public Color meshPreviewContainerSpriteColor = Color.white, cornerSpriteColor = Color.white, accentColor = Color.white;
            public float meshPreviewContainerSpriteTiling = 1f, cornerSpriteTiling = 1f;
        }

        public Dictionary<Surface, LevelSelectSurfaceUiElementValues> levelSelectUiElementValues = new Dictionary<Surface, LevelSelectSurfaceUiElementValues>();
        public Image surfaceSprite;
        public Image[] difficultyIconContainers = new Image[0], difficultyIconContents = new Image[0];
        public LevelSelectElement elementPrefab;
        public Transform elementsHolder;
        public List<LevelSelectElement> elements = new List<LevelSelectElement>();
        private Level _level;

        // One card per level of the LevelManager, the first one selected.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildUI()
        {
            foreach (var e in elements) if (e) Destroy(e.gameObject);
            elements.Clear();
            var levels = LevelManager.instance.levels;
            for (int i = 0; i < levels.Length; i++)
            {
                var element = Instantiate(elementPrefab, elementsHolder, false);
                element.Init(levels[i], this, false);
                elements.Add(element);
            }
            if (levels.Length > 0) UpdateSelectedLevel(levels[0]);
        }

        // Shows the level's surface theme and its difficulty.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSelectedLevel(Level level)
        {
            _level = level;
            if (level && level.biomeSurface && levelSelectUiElementValues.TryGetValue(level.biomeSurface, out var theme))
            {
                surfaceSprite.sprite = theme.meshPreviewContainerSprite;
                surfaceSprite.color = theme.meshPreviewContainerSpriteColor;
            }
            for (int d = 0; d < difficultyIconContents.Length; d++) difficultyIconContents[d].enabled = level && d < level.difficulty;
        }
    }

    // The full-screen overlay: fades and the final results.
    public class InGameMenu : MonoBehaviour
    {
        public static InGameMenu instance;
        public CanvasGroup transition;
        public TMP_Text transitionLabel, endGameLabel;
        public GameObject endGameRoot;
        public float endGameTimeLeft;
        Coroutine running;

        private void Awake() => instance = this;

        // One overlay: a new transition takes over from one still running (else the old one's end would clear the new one).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartTransition(string text, Color color, bool fullScreen, float fadeInDuration, float holdDuration, float fadeOutDuration)
        {
            if (running != null) StopCoroutine(running);
            running = StartCoroutine(Transition(text, color, fadeInDuration, holdDuration, fadeOutDuration));
        }

        IEnumerator Transition(string text, Color color, float fadeIn, float hold, float fadeOut)
        {
            transitionLabel.text = text;
            transitionLabel.color = color;
            for (float t = 0f; t < fadeIn; t += Time.unscaledDeltaTime) { transition.alpha = t / fadeIn; yield return null; }
            transition.alpha = 1f;
            yield return new WaitForSecondsRealtime(hold);
            for (float t = 0f; t < fadeOut; t += Time.unscaledDeltaTime) { transition.alpha = 1f - t / fadeOut; yield return null; }
            transition.alpha = 0f;
        }

        // The ranking, shown for `duration` seconds.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowEndGame(float duration, List<PlayerData> ranking)
        {
            endGameRoot.SetActive(true);
            endGameLabel.text = string.Join("\n", ranking.Select((p, i) => (i + 1) + ". " + p.DisplayNameRaw + " " + GameManager.instance.ScoreOf(p).Total));
            endGameTimeLeft = duration;
        }

        private void Update()
        {
            if (endGameTimeLeft <= 0f) return;
            endGameTimeLeft -= Time.deltaTime;
            if (endGameTimeLeft <= 0f) endGameRoot.SetActive(false);
        }
    }
}
