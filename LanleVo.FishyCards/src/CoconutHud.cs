using Game;
using UnityEngine;

namespace LanleVo.FishyCards
{
    /// <summary>
    /// The coconut's lines on screen: the throw prompt while a local driver holds one during the race,
    /// and a warning while one flies at a local driver.
    /// </summary>
    internal sealed class CoconutHud : MonoBehaviour
    {
        internal string Prompt, Warning;
        private GUIStyle _prompt, _warning;

        internal static CoconutHud Create()
        {
            var go = new GameObject("FishyCards_CoconutHud");
            // Hidden, unsaved and kept across scene loads. Each call to Create adds another such
            // object.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            return go.AddComponent<CoconutHud>();
        }

        internal void Refresh(GameManager.GameState state)
        {
            // Both lines are cleared first, so they vanish once the state leaves IN_GAME or no
            // local driver qualifies.
            Prompt = Warning = null;
            if (state != GameManager.GameState.IN_GAME || GameManager.Players == null) return;
            foreach (Player.PlayerData p in GameManager.Players)
            {
                // With several local drivers, the last one in Players that holds a coconut sets
                // the prompt's key.
                if (p == null || !p.IsOwner || p.isDead.Value || p.finishedRace.Value) continue;
                if (Coconut.HeldBy(p) > 0) Prompt = Loc.CoconutHud(Coconut.KeyOf(p));
                foreach (CoconutProjectile c in Coconut.Flying.Values)
                    if (c && c.Target == p.playerIndex.Value) Warning = Loc.CoconutIncoming;
            }
        }

        private void OnGUI()
        {
            if (Prompt == null && Warning == null) return;
            if (_prompt == null)
            {
                _prompt = new GUIStyle { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
                _warning = new GUIStyle { fontSize = 44, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 0.25f, 0.2f) } };
            }
            // On a 1080-pixel-high screen the prompt band starts at y = 885.6 and the warning band
            // at y = 216.
            if (Prompt != null) GUI.Label(new Rect(0f, Screen.height * 0.82f, Screen.width, 50f), Prompt, _prompt);
            if (Warning != null) GUI.Label(new Rect(0f, Screen.height * 0.2f, Screen.width, 70f), Warning, _warning);
        }
    }
}
