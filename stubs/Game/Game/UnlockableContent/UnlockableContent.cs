// Stand-in for the game's unlockable garage content.
using UnityEngine;

namespace Game.UnlockableContent
{
    // An item a player can unlock in the garage (the stand-in's are car paints).
    public class UnlockableContent : ScriptableObject
    {
        public enum UnlockableContentType { CarPaint }

        public UnlockableContentType type;
        public Color color = Color.white;
    }
}
