// Stand-in for the game's Eccentric namespace (002 names it in a using): its off-centre rotator, which no part drives.
namespace Eccentric
{
    public class EccentricRotator : UnityEngine.MonoBehaviour
    {
    }
}
