// Stand-in for Unity Netcode for GameObjects (Unity.Netcode, Unity.Collections) and for the
// Dissonance voice chat. Peers live in one process: a host and the clients that joined it share a
// list, and a named message reaches the handler registered under that name on the recipient,
// with the sender's client id, as the bytes that the sender wrote.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>Set by the host: whether this machine controls the object.</summary>
        public bool IsOwner { get; set; }
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        List<NetworkManager> peers = new List<NetworkManager>();
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => peers.Select(p => p.LocalClientId).ToList();

        public void SetSingleton() => Singleton = this;

        public bool StartHost()
        {
            peers = new List<NetworkManager> { this };
            IsServer = true; LocalClientId = ServerClientId;
            return Listen();
        }

        /// <summary>Joins the host's session in this process; client ids count up from 1.</summary>
        public bool StartClient(NetworkManager host)
        {
            peers = host.peers;
            LocalClientId = peers.Max(p => p.LocalClientId) + 1;
            peers.Add(this);
            return Listen();
        }

        bool Listen() { IsListening = true; CustomMessagingManager = new CustomMessagingManager(this); return true; }

        public void Shutdown() { IsListening = false; peers.Remove(this); }
        void OnDestroy() => Shutdown();

        internal NetworkManager Peer(ulong clientId) => IsListening ? peers.FirstOrDefault(p => p.LocalClientId == clientId) : null;
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        readonly NetworkManager owner;
        internal CustomMessagingManager(NetworkManager owner) => this.owner = owner;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// Delivery happens at once, inside this call, and networkDelivery is ignored, whereas
        /// Netcode queues the message and the recipient's handler runs on a later network update.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var peer = owner.Peer(clientId);
            if (peer && peer.CustomMessagingManager.handlers.TryGetValue(messageName, out var handler))
                handler(owner.LocalClientId, new FastBufferReader(messageStream.ToArray()));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        readonly MemoryStream buffer;
        readonly int capacity;
        /// <summary>
        /// allocator and maxSize are ignored, so writing past size always throws here, whereas
        /// Netcode's writer grows toward maxSize when one is given.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { buffer = new MemoryStream(); capacity = size; }
        public void WriteValueSafe(in ulong value) => Write(BitConverter.GetBytes(value));
        public void WriteValueSafe(in bool value) => Write(new[] { (byte)(value ? 1 : 0) });
        void Write(byte[] bytes)
        {
            if (buffer.Length + bytes.Length > capacity) throw new OverflowException("Writing past the end of the buffer");
            buffer.Write(bytes, 0, bytes.Length);
        }
        public byte[] ToArray() => buffer.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        readonly byte[] data;
        int position;
        internal FastBufferReader(byte[] data) { this.data = data; position = 0; }
        public bool TryBeginRead(int bytes) => position + bytes <= data.Length;
        public void ReadValueSafe(out ulong value) { Need(8); value = BitConverter.ToUInt64(data, position); position += 8; }
        public void ReadValueSafe(out bool value) { Need(1); value = data[position++] != 0; }
        void Need(int bytes) { if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer"); }
    }
}

namespace Dissonance
{
    public sealed class DissonanceComms : MonoBehaviour
    {
        bool muted;
        public bool IsMuted { get => muted; [MethodImpl(MethodImplOptions.NoInlining)] set => muted = value; }
    }
}
