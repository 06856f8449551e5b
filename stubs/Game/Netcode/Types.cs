// Stand-in for Unity Netcode's NetworkDelivery and NetworkObject, and Unity.Collections' Allocator.
namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    // A plain component here: nothing is spawned over the network.
    public sealed class NetworkObject : UnityEngine.MonoBehaviour
    {
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }
}
