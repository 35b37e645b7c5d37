// Stand-in for the game's biome visuals root component.
using UnityEngine;
using World;

namespace Environments
{
    // The root of one biome's scenery in a level.
    public class EnvironmentBiomeVisuals : MonoBehaviour
    {
        public LevelEnvironmentBiome biome;
    }
}
