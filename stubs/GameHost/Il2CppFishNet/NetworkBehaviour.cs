// Stand-in for FishNet's networked object bases.
namespace Il2CppFishNet.Object
{
    public class NetworkObject : UnityEngine.MonoBehaviour
    {
    }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
    }
}
