using System;
using System.Collections.Generic;

namespace Drasatia.Net
{
    public enum NetEventKind { Connected, Disconnected, Data }

    public struct NetEvent
    {
        public NetEventKind Kind;
        /// <summary>
        /// On the server the ID starts at 1 and is never reused within one transport.
        /// </summary>
        public int Conn;          // auf dem Server die Client-ID, auf dem Client immer 0
        /// <summary>
        /// A Data event may carry an empty array when a zero-length frame arrives.
        /// </summary>
        public byte[] Data;       // bei Kind == Data, sonst null
        public NetEvent(NetEventKind k, int conn, byte[] data) { Kind = k; Conn = conn; Data = data; }
    }

    /// <summary>
    /// Transport-Schicht. Auf dem Server identifiziert <see cref="NetEvent.Conn"/> die
    /// Verbindung; auf dem Client gibt es ausschließlich Verbindung 0.
    /// </summary>
    public interface ITransport : IDisposable
    {
        bool IsServer { get; }
        /// <summary>
        /// On the server this stays true until Dispose, even with no clients connected.
        /// </summary>
        bool IsConnected { get; }               // Client: Verbindung zum Server steht; Server: bis Dispose true
        IReadOnlyCollection<int> Connections { get; }
        /// <summary>
        /// Silently does nothing if the connection is unknown or already dropped.
        /// </summary>
        void Send(int conn, byte[] data);
        /// <summary>Trennt eine Verbindung (nur Server).</summary>
        void Kick(int conn);
        /// <summary>Liefert aufgelaufene Ereignisse an den Handler (Main-Thread) aus.</summary>
        void Poll(Action<NetEvent> handler);
    }
}
