// Stand-in for Unity Netcode's NetworkManager: host or client over TCP on 127.0.0.1 only. Frames carry
// (name, sender id, payload); socket threads queue work that Update runs on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    // Netcode handles network events early in the frame, before the other scripts' Update.
    [DefaultExecutionOrder(-1000)]
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedIds;
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private readonly List<ulong> connectedIds = new List<ulong>();
        private TcpListener listener;
        // Connections by client id: the clients on the host, the host (0) on a client.
        private ConcurrentDictionary<ulong, TcpClient> peers = new ConcurrentDictionary<ulong, TcpClient>();
        // Work for the main thread; a new queue each session, so old threads cannot reach a new one.
        private ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();

        private void Awake()
        {
            Singleton = this;
        }

        public bool StartHost(int port = 0)
        {
            if (IsListening) return false;
            TcpListener l = null;
            if (port != 0)
            {
                l = new TcpListener(IPAddress.Loopback, port);
                try { l.Start(); }
                catch (SocketException) { return false; }
            }
            Begin(true);
            connectedIds.Add(ServerClientId);
            listener = l;
            if (l != null)
            {
                ConcurrentDictionary<ulong, TcpClient> p = peers;
                ConcurrentQueue<Action> q = inbox;
                Run(() => AcceptLoop(l, p, q));
            }
            return true;
        }

        public bool StartClient(int port)
        {
            if (IsListening) return false;
            TcpClient c = new TcpClient();
            try { c.Connect(IPAddress.Loopback, port); }
            catch (SocketException) { c.Close(); return false; }
            c.NoDelay = true;
            Begin(false);
            peers[ServerClientId] = c;
            ConcurrentQueue<Action> q = inbox;
            Run(() => ClientLoop(c, q));
            return true;
        }

        public void Shutdown()
        {
            if (listener != null) listener.Stop();
            listener = null;
            foreach (TcpClient c in peers.Values) c.Close();
            Reset();
            IsServer = IsListening = false;
            CustomMessagingManager = null;
        }

        private void Begin(bool server)
        {
            Reset();
            IsServer = server;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Reset()
        {
            LocalClientId = 0;
            connectedIds.Clear();
            peers = new ConcurrentDictionary<ulong, TcpClient>();
            inbox = new ConcurrentQueue<Action>();
        }

        private void Update()
        {
            // Only what was queued before this Update; a host's message to itself waits for the next.
            ConcurrentQueue<Action> q = inbox;
            Action a;
            for (int n = q.Count; n > 0 && q == inbox && q.TryDequeue(out a); n--) a();
        }

        internal void Send(ulong to, string name, byte[] payload)
        {
            if (!IsListening) return;
            if (IsServer && to == LocalClientId)
            {
                inbox.Enqueue(() => CustomMessagingManager.Deliver(name, ServerClientId, payload));
                return;
            }
            if (!IsServer && to != ServerClientId) throw new ArgumentException("Clients may only send messages to ServerClientId");
            TcpClient c;
            if (!peers.TryGetValue(to, out c)) return;
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            w.Write(name);
            w.Write(LocalClientId);
            w.Write(payload.Length);
            w.Write(payload);
            try { c.GetStream().Write(m.GetBuffer(), 0, (int)m.Length); }
            catch (Exception) { }   // a lost peer: its reader drops it
        }

        private void AcceptLoop(TcpListener l, ConcurrentDictionary<ulong, TcpClient> p, ConcurrentQueue<Action> q)
        {
            ulong next = 1;
            try
            {
                while (true)
                {
                    TcpClient c = l.AcceptTcpClient();
                    c.NoDelay = true;
                    ulong id = next++;
                    Run(() => Serve(c, id, p, q));
                }
            }
            catch (Exception) { }   // the listener was stopped
        }

        // One client on the host: tells it its id in the first frame, then reads its messages.
        private void Serve(TcpClient c, ulong id, ConcurrentDictionary<ulong, TcpClient> p, ConcurrentQueue<Action> q)
        {
            try
            {
                c.GetStream().Write(BitConverter.GetBytes(id), 0, 8);
                p[id] = c;
                q.Enqueue(() => connectedIds.Add(id));
                ReadFrames(new BinaryReader(c.GetStream()), id, q);
            }
            catch (Exception) { }
            c.Close();
            p.TryRemove(id, out _);
            q.Enqueue(() => connectedIds.Remove(id));
        }

        private void ClientLoop(TcpClient c, ConcurrentQueue<Action> q)
        {
            try
            {
                BinaryReader r = new BinaryReader(c.GetStream());
                ulong id = r.ReadUInt64();
                q.Enqueue(() => LocalClientId = id);
                ReadFrames(r, null, q);
            }
            catch (Exception) { }
            // Netcode shuts a client down when it loses the host.
            q.Enqueue(Shutdown);
        }

        // Reads frames until the connection ends. The host goes by the connection rather than the
        // frame's sender id, since a client may send before it has learnt its id.
        private void ReadFrames(BinaryReader r, ulong? from, ConcurrentQueue<Action> q)
        {
            while (true)
            {
                string name = r.ReadString();
                ulong sender = r.ReadUInt64();
                int length = r.ReadInt32();
                byte[] payload = r.ReadBytes(length);
                if (payload.Length < length) throw new EndOfStreamException();
                ulong s = from ?? sender;
                q.Enqueue(() => CustomMessagingManager.Deliver(name, s, payload));
            }
        }

        private static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }
    }
}
