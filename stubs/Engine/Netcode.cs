// Stand-in for Unity Netcode for GameObjects' named messages: the network manager as host or
// client over TCP on 127.0.0.1 (client ids 0 for the host, then 1, 2, ...), buffers for
// unmanaged values, byte arrays and strings, and the custom messaging manager. Messages are read
// on background threads and reach their handlers on the main thread in the next frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    #region Buffers
    // The streams are references, so copies of these structs share one position.
    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream;
        private readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            stream = new MemoryStream(size);
            this.maxSize = Math.Max(size, maxSize);
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged => Write(MemoryMarshal.AsBytes(new[] { value }.AsSpan()).ToArray());

        public void WriteValueSafe(byte[] value)
        {
            WriteValueSafe(value.Length);
            Write(value);
        }

        public void WriteValueSafe(string s, bool oneByteChars = false) => WriteValueSafe(Encoding.UTF8.GetBytes(s ?? ""));

        private void Write(byte[] bytes)
        {
            if (stream.Length + bytes.Length > maxSize) throw new OverflowException("Writing past the end of the buffer");
            stream.Write(bytes, 0, bytes.Length);
        }

        internal byte[] ToArray() => stream.ToArray();

        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly MemoryStream stream;

        internal FastBufferReader(byte[] data) { stream = new MemoryStream(data, false); }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            var bytes = new byte[MemoryMarshal.AsBytes(new T[1].AsSpan()).Length];
            Read(bytes);
            value = MemoryMarshal.Read<T>(bytes);
        }

        public void ReadValueSafe(out byte[] value)
        {
            ReadValueSafe(out int length);
            if (length < 0 || length > stream.Length - stream.Position) throw new OverflowException("Reading past the end of the buffer");
            value = new byte[length];
            Read(value);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out byte[] bytes);
            s = Encoding.UTF8.GetString(bytes);
        }

        private void Read(byte[] into)
        {
            if (stream.Read(into, 0, into.Length) != into.Length) throw new OverflowException("Reading past the end of the buffer");
        }

        public void Dispose() { }
    }
    #endregion

    #region Messaging
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            manager.Send(clientId, name, messageStream.ToArray());

        public void SendNamedMessageToAll(string name, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in manager.RemoteIds()) manager.Send(id, name, messageStream.ToArray());
        }

        internal void Dispatch(ulong sender, string name, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        private readonly ConcurrentDictionary<ulong, NetworkStream> peers = new ConcurrentDictionary<ulong, NetworkStream>();
        private readonly ConcurrentQueue<(ulong, string, byte[])> inbox = new ConcurrentQueue<(ulong, string, byte[])>();
        private TcpListener listener;
        private long nextClientId;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private void Awake() => Singleton = this;

        /// <summary>Hosts the match; with a port, clients may join on 127.0.0.1.</summary>
        internal void StartHost(int port)
        {
            IsServer = IsClient = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            if (port <= 0) return;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    ulong id = (ulong)Interlocked.Increment(ref nextClientId);
                    NetworkStream stream = client.GetStream();
                    peers[id] = stream;
                    lock (stream) new BinaryWriter(stream).Write(id);
                    Receive(id, stream);
                }
            }) { IsBackground = true }.Start();
        }

        internal void StartClient(int port)
        {
            IsClient = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            NetworkStream stream = new TcpClient("127.0.0.1", port).GetStream();
            LocalClientId = new BinaryReader(stream).ReadUInt64();
            peers[ServerClientId] = stream;
            Receive(ServerClientId, stream);
        }

        internal IEnumerable<ulong> RemoteIds() => peers.Keys;

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            if (!peers.TryGetValue(clientId, out NetworkStream stream)) return;
            try
            {
                lock (stream)
                {
                    var writer = new BinaryWriter(stream);
                    writer.Write(name);
                    writer.Write(payload.Length);
                    writer.Write(payload);
                }
            }
            catch (IOException)
            {
                peers.TryRemove(clientId, out _);
            }
        }

        private void Receive(ulong from, NetworkStream stream)
        {
            new Thread(() =>
            {
                var reader = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        string name = reader.ReadString();
                        inbox.Enqueue((from, name, reader.ReadBytes(reader.ReadInt32())));
                    }
                }
                catch (Exception)
                {
                    peers.TryRemove(from, out _);
                }
            }) { IsBackground = true }.Start();
        }

        private void Update()
        {
            while (inbox.TryDequeue(out var message)) CustomMessagingManager?.Dispatch(message.Item1, message.Item2, message.Item3);
        }

        private void OnDestroy()
        {
            listener?.Stop();
            foreach (NetworkStream stream in peers.Values) stream.Close();
        }
    }
    #endregion
}
