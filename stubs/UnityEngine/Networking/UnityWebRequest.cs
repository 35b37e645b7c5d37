// Stand-in for Unity's UnityEngine.Networking namespace: 005 imports it and calls nothing in it.
namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest
    {
    }
}
