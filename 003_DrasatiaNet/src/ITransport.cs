using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasatia.Net;

public enum NetEventKind { Connected, Disconnected, Data }

/// <summary>Ein empfangenes Paket oder ein Verbindungswechsel.</summary>
public readonly struct NetEvent
{
    public NetEventKind Kind { get; }
    /// <summary>
    /// On the server the ID starts at 1 and is never reused within one transport.
    /// </summary>
    public int Conn { get; }          // auf dem Server die Client-ID, auf dem Client immer 0
    /// <summary>
    /// A Data event may carry an empty array when a zero-length frame arrives.
    /// </summary>
    public byte[] Data { get; }       // bei Kind == Data, sonst null
    /// <summary>
    /// Data is null unless Kind is Data.
    /// </summary>
    public NetEvent(NetEventKind kind, int conn, byte[] data = null) { Kind = kind; Conn = conn; Data = data; }
}

/// <summary>
/// Zuverlässiger, geordneter Nachrichtenkanal (→ spec/coop.md). Auf dem Server identifiziert
/// <see cref="NetEvent.Conn"/> die Verbindung; auf dem Client gibt es ausschließlich Verbindung 0.
/// </summary>
public interface ITransport : IDisposable
{
    bool IsServer { get; }
    /// <summary>
    /// On the server this stays true until Dispose, even with no clients connected.
    /// </summary>
    bool IsConnected { get; }               // Client: Verbindung zum Server steht; Server: bis Dispose true
    /// <summary>
    /// Silently does nothing if the connection is unknown or already dropped.
    /// </summary>
    void Send(int conn, byte[] data);
    IReadOnlyCollection<int> Connections { get; }
    /// <summary>Liefert aufgelaufene Ereignisse an den Handler (Main-Thread) aus.</summary>
    void Poll(Action<NetEvent> handler);
    /// <summary>Einen Mitspieler aus der Verbindung nehmen (nur Server).</summary>
    void Kick(int conn);
}

/// <summary>
/// Host und Clients direkt im Speicher verbunden, ohne Socket: derselbe Koop-Code läuft
/// damit ohne Netz. Für jeden Client ist der Host die Verbindung 0; die Clients zählen ab 1.
/// </summary>
public sealed class LoopbackHub
{
    private readonly Server _server;
    /// <summary>
    /// Id 0 is the host as seen by each client, so client ids start at 1 and are never reused.
    /// </summary>
    private int _next = 1;

    public LoopbackHub() { _server = new Server(this); }

    public ITransport Host => _server;

    public ITransport Connect()
    {
        var c = new Client(this, _next++);
        _server.Clients[c.Id] = c;
        // Both sides get Connected, but neither coop Handle acts on it.
        _server.Inbox.Enqueue(new NetEvent(NetEventKind.Connected, c.Id));
        c.Inbox.Enqueue(new NetEvent(NetEventKind.Connected, 0));
        return c;
    }

    private sealed class Server : ITransport
    {
        private readonly LoopbackHub _hub;
        private bool _disposed;
        public readonly Dictionary<int, Client> Clients = new();
        public readonly Queue<NetEvent> Inbox = new();

        public Server(LoopbackHub hub) { _hub = hub; }

        public bool IsServer => true;
        public bool IsConnected => !_disposed;
        public IReadOnlyCollection<int> Connections => Clients.Keys.ToList();

        public void Send(int conn, byte[] data)
        {
            // Data for an unknown or kicked connection is dropped. The array is queued as is, not
            // copied.
            if (Clients.TryGetValue(conn, out Client c)) c.Inbox.Enqueue(new NetEvent(NetEventKind.Data, 0, data));
        }

        public void Kick(int conn)
        {
            if (!Clients.TryGetValue(conn, out Client c)) return;
            // The client is removed before the events are queued, so later sends to it are
            // dropped.
            Clients.Remove(conn);
            c.Closed = true;
            c.Inbox.Enqueue(new NetEvent(NetEventKind.Disconnected, 0));
            Inbox.Enqueue(new NetEvent(NetEventKind.Disconnected, conn));
        }

        /// <summary>
        /// Events queued while this loop runs are delivered in the same call.
        /// </summary>
        public void Poll(Action<NetEvent> handler) { while (Inbox.Count > 0) handler(Inbox.Dequeue()); }

        /// <summary>
        /// Dispose queues Disconnected events in the server's own inbox; they only reach a handler
        /// if Poll is called again.
        /// </summary>
        public void Dispose() { _disposed = true; foreach (int c in Clients.Keys.ToList()) Kick(c); }
    }

    private sealed class Client : ITransport
    {
        private readonly LoopbackHub _hub;
        public readonly int Id;
        public bool Closed;
        public readonly Queue<NetEvent> Inbox = new();

        public Client(LoopbackHub hub, int id) { _hub = hub; Id = id; }

        public bool IsServer => false;
        public bool IsConnected => !Closed;
        public IReadOnlyCollection<int> Connections => !Closed ? new[] { 0 } : Array.Empty<int>();

        public void Send(int conn, byte[] data)
        {
            // After Close or Kick, sends are dropped.
            if (!Closed) _hub._server.Inbox.Enqueue(new NetEvent(NetEventKind.Data, Id, data));
        }

        public void Kick(int conn) { }

        public void Poll(Action<NetEvent> handler) { while (Inbox.Count > 0) handler(Inbox.Dequeue()); }

        public void Dispose()
        {
            // A second Dispose does nothing. The client itself gets no Disconnected event; only
            // the server learns of the drop.
            if (Closed) return;
            Closed = true;
            _hub._server.Clients.Remove(Id);
            _hub._server.Inbox.Enqueue(new NetEvent(NetEventKind.Disconnected, Id));
        }
    }
}
