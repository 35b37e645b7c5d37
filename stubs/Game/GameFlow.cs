// Stand-in only (no such type in the game): registers the game's scenes with the engine stand-in.
using UnityEngine;

namespace Game
{
    public static class GameFlow
    {
        public static void Boot()
        {
            SceneBuilders.Register("MainMenu", () => new GameObject("MainMenu"));
        }
    }
}
