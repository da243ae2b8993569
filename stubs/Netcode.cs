// Stand-in for Unity.Netcode and Unity.Collections: a network manager that is host or client,
// named messages that are recorded when sent and handed in by the host's part, and byte
// writers and readers that really write and read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Temp, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Reliable, ReliableSequenced, Unreliable }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton;
        public bool IsHost, IsServer, IsClient, IsListening;
        public ulong LocalClientId;
        public readonly List<ulong> ConnectedClientsIds = new();
        public readonly CustomMessagingManager CustomMessagingManager = new();
        public event Action<ulong> OnClientConnectedCallback;

        public static NetworkManager StartHost()
        {
            Singleton = new NetworkManager { IsHost = true, IsServer = true, IsClient = true, IsListening = true };
            Singleton.ConnectedClientsIds.Add(ServerClientId);
            return Singleton;
        }

        public static NetworkManager StartClient(ulong clientId)
            => Singleton = new NetworkManager { IsClient = true, IsListening = true, LocalClientId = clientId };

        public void Connect(ulong clientId)
        {
            ConnectedClientsIds.Add(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }

        /// <summary>
        /// Only IsListening is cleared; IsHost, IsServer and IsClient keep their values, whereas
        /// Netcode's shutdown also ends the host and client roles.
        /// </summary>
        public void Shutdown() => IsListening = false;
    }

    public class CustomMessagingManager
    {
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();
        public readonly List<(string name, ulong clientId, byte[] bytes)> Sent = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Sent.Add((name, clientId, messageStream.ToArray()));

        public void Receive(string name, ulong senderClientId, byte[] bytes)
        {
            if (_handlers.TryGetValue(name, out var handler)) handler(senderClientId, new FastBufferReader(bytes));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _s = new();
        /// <summary>
        /// Size, allocator and maxSize are ignored and the stream grows without limit, whereas
        /// Netcode's writer has a fixed capacity and its safe writes throw once it is full.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { }
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            var bytes = new byte[Size<T>()];
            var copy = value;
            MemoryMarshal.Write(bytes, ref copy);
            _s.Write(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// oneByteChars is ignored and the string goes out as an int byte count followed by UTF-8
        /// bytes, whereas Netcode uses that flag to choose between one and two bytes per character.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            WriteValueSafe(bytes.Length);
            _s.Write(bytes, 0, bytes.Length);
        }
        internal static unsafe int Size<T>() where T : unmanaged => sizeof(T);
        public byte[] ToArray() => _s.ToArray();
        public void Dispose() { }
    }

    public class FastBufferReader
    {
        private readonly byte[] _b;
        private int _at;
        public FastBufferReader(byte[] bytes) { _b = bytes; }
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = FastBufferWriter.Size<T>();
            if (_at + n > _b.Length) throw new OverflowException("read past the end of the message");
            value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(_b, _at, n));
            _at += n;
        }
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out int n);
            if (_at + n > _b.Length) throw new OverflowException("read past the end of the message");
            s = Encoding.UTF8.GetString(_b, _at, n);
            _at += n;
        }
    }
}
