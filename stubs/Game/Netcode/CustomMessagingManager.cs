// Stand-in for Unity Netcode's CustomMessagingManager: named messages between the host and its clients.
using System.Collections.Generic;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        /// <summary>
        /// The networkDelivery argument is ignored here, and every message goes straight to
        /// manager.Send. In Netcode it picks the transport's delivery channel.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            manager.Send(clientId, messageName, messageStream.ToArray());
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            foreach (ulong id in clientIds) manager.Send(id, messageName, payload);
        }

        // A message to a name nobody registered is dropped.
        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            HandleNamedMessageDelegate handler;
            if (handlers.TryGetValue(name, out handler)) handler(sender, new FastBufferReader(payload));
        }
    }
}
