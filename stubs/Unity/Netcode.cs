// Stand-in for Unity Netcode for GameObjects: NetworkBehaviour as a plain MonoBehaviour; not the real package.
namespace Unity.Netcode;

public class NetworkBehaviour : UnityEngine.MonoBehaviour
{
}
