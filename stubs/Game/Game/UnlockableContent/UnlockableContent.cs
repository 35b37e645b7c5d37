// Stand-in for the game's unlockable garage content.
using UnityEngine;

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
