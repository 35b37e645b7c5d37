// Stand-in for the game's Environments namespace (002 names it in a using): the biome visuals root component, which no part reads.
namespace Environments
{
    public class EnvironmentBiomeVisuals : UnityEngine.MonoBehaviour
    {
    }
}
