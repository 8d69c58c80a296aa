/*
 * Moves length-prefixed byte frames over TCP, either from a listening server to many clients or
 * from one client to its server. Listen starts an accept thread that gives each accepted socket a
 * rising id from 1, while Connect registers its single server connection as id 0. Every connection
 * gets its own reader thread that cuts the stream into frames and pushes Connected, Data and
 * Disconnected events into one concurrent queue, which the owner empties by calling Poll on its
 * own thread. Send writes directly from the caller's thread, and Drop is the single place that
 * removes a connection and reports its end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Drasatia.Net
{
    /// <summary>
    /// TCP-Transport. Pro Verbindung ein Buffer mit Längenrahmen. Empfang in einem
    /// Hintergrund-Thread je Verbindung, Auslieferung per <see cref="Poll"/> im Hauptthread.
    /// Kein Handshake, keine Verschlüsselung.
    /// </summary>
    public sealed class TcpTransport : ITransport
    {
        public const int DefaultPort = 7777;
        /// <summary>
        /// 4 &lt;&lt; 20 is 4,194,304 bytes; a received length above this, or a negative one, ends
        /// the connection in ReadLoop.
        /// </summary>
        public const int MaxFrame = 4 << 20;

        sealed class Peer
        {
            public readonly int Id;
            public readonly TcpClient Client;
            public readonly NetworkStream Stream;
            public Thread Reader;
            public Peer(int id, TcpClient c) { Id = id; Client = c; Stream = c.GetStream(); }
        }

        readonly ConcurrentQueue<NetEvent> _inbox = new ConcurrentQueue<NetEvent>();
        readonly ConcurrentDictionary<int, Peer> _peers = new ConcurrentDictionary<int, Peer>();
        Thread _acceptThread;
        TcpListener _listener;
        volatile bool _running = true;
        /// <summary>
        /// Next server connection id, starting at 1 so id 0 stays reserved for the client side's
        /// one connection.
        /// </summary>
        int _next = 1;

        public bool IsServer { get; }
        // Als Client heißt „Connected“ die Verbindung zum einen Server dieses Transports, hier also Peer 0.
        public bool IsConnected => IsServer ? _running : _peers.ContainsKey(0);
        /// <summary>
        /// Returns a copied list of ids, so callers can iterate while connections come and go.
        /// </summary>
        public IReadOnlyCollection<int> Connections => _peers.Keys.ToList();
        public int Port { get; private set; }

        TcpTransport(bool server) { IsServer = server; }

        public static TcpTransport Listen(int port = DefaultPort, IPAddress address = null)
        {
            var t = new TcpTransport(true) { _listener = new TcpListener(address ?? IPAddress.Any, port) };
            t._listener.Start();
            t.Port = ((IPEndPoint)t._listener.LocalEndpoint).Port;   // bei Port 0 der gewählte
            t._acceptThread = new Thread(t.AcceptLoop) { IsBackground = true, Name = "DRASATIA-Accept" };
            t._acceptThread.Start();
            return t;
        }

        public static TcpTransport Connect(string host, int port = DefaultPort, int timeoutMs = 5000)
        {
            var t = new TcpTransport(false);
            var c = new TcpClient { NoDelay = true };                 // Aktionen sind klein & häufig
            // The connect task is abandoned after the timeout; the client is disposed either way
            // before throwing. A refused connect ends the same way (WaitAny does not throw).
            if (Task.WaitAny(new Task[] { c.ConnectAsync(host, port) }, timeoutMs) < 0 || !c.Connected)
            {
                c.Dispose();
                throw new IOException($"Keine Verbindung zu {host}:{port}");
            }
            t.Port = port;
            // Id 0 is fixed here; IsConnected and Send on a client look only at this id.
            t.StartPeer(0, c);
            return t;
        }

        void AcceptLoop()
        {
            try
            {
                while (_running)
                {
                    var c = _listener.AcceptTcpClient();
                    c.NoDelay = true;
                    // Increment returns the new value, so subtracting one hands out 1, 2, 3 and so
                    // on from the initial value 1.
                    StartPeer(Interlocked.Increment(ref _next) - 1, c);
                }
            }
            catch (SocketException) { }                       // Stop() beim Beenden
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        void StartPeer(int id, TcpClient client)
        {
            var p = new Peer(id, client);
            _peers[id] = p;
            // Queued before the reader thread starts, so a peer's Connected event always precedes
            // its Data events.
            _inbox.Enqueue(new NetEvent(NetEventKind.Connected, id, null));
            p.Reader = new Thread(() => ReadLoop(p)) { IsBackground = true, Name = "DRASATIA-Net-" + id };
            p.Reader.Start();
        }

        void ReadLoop(Peer p)
        {
            var head = new byte[4];
            try
            {
                while (_running)
                {
                    if (!ReadExact(p.Stream, head, 4)) break;
                    // The length prefix uses the machine's byte order via BitConverter, matching
                    // Send. For example, a prefix encoding 3 makes the next read take exactly 3
                    // payload bytes.
                    int len = BitConverter.ToInt32(head, 0);
                    if (len < 0 || len > MaxFrame) break;              // kaputter/feindlicher Rahmen
                    byte[] payload = new byte[len];
                    if (!ReadExact(p.Stream, payload, len)) break;
                    _inbox.Enqueue(new NetEvent(NetEventKind.Data, p.Id, payload));
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            // Reached on clean close, bad length or I/O failure; if Send or Dispose already
            // dropped this peer, Drop returns without a second event.
            Drop(p.Id);
        }

        static bool ReadExact(Stream s, byte[] buf, int len)
        {
            int got = 0;
            while (got < len)
            {
                int n = s.Read(buf, got, len - got);
                // A read of 0 means the remote side closed the stream, whether mid-frame or
                // between frames.
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }

        void Drop(int id)
        {
            // TryRemove lets only one of several racing drops close the socket and enqueue
            // Disconnected.
            if (!_peers.TryRemove(id, out Peer p)) return;
            try { p.Client.Close(); } catch { }
            _inbox.Enqueue(new NetEvent(NetEventKind.Disconnected, id, null));
        }

        public void Send(int conn, byte[] data)
        {
            // On a client, conn is ignored and the frame goes to id 0; unknown ids are skipped
            // silently.
            if (!_peers.TryGetValue(IsServer ? conn : 0, out Peer p)) return;
            var frame = new byte[4 + data.Length];
            BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
            data.CopyTo(frame, 4);
            // Locking the peer keeps frames from concurrent senders from interleaving on the
            // stream.
            try { lock (p) p.Stream.Write(frame, 0, frame.Length); }
            catch (IOException) { Drop(p.Id); }
            catch (ObjectDisposedException) { Drop(p.Id); }
        }

        public void Kick(int conn) { if (IsServer) Drop(conn); }

        /// <summary>
        /// Runs the handler on the calling thread for every queued event, including events enqueued
        /// while draining.
        /// </summary>
        public void Poll(Action<NetEvent> handler)
        {
            while (_inbox.TryDequeue(out NetEvent e)) handler(e);
        }

        public void Dispose()
        {
            // Clearing the flag first keeps the loops from starting another round; stopping the
            // listener makes a blocked AcceptTcpClient throw, which AcceptLoop swallows.
            _running = false;
            try { _listener?.Stop(); } catch { }
            // Each dropped peer enqueues Disconnected, which only a later Poll will deliver.
            foreach (int id in _peers.Keys.ToList()) Drop(id);
        }
    }
}
