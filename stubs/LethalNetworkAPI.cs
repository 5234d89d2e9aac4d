// Stand-in for the LethalNetworkAPI library: named messages between a hosting and a joining
// example process over loopback TCP (one connection a client, one JSON message a line), handed
// to the handlers on the frame loop, never on a socket's thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;

namespace LethalNetworkAPI
{
    public sealed class LNetworkMessage<TData>
    {
        private string _name;

        public static LNetworkMessage<TData> Connect(string identifier, Action<TData, ulong> onServerReceived = null, Action<TData> onClientReceived = null)
        {
            Link.Handlers[identifier] = (text, from) =>
            {
                var data = JsonConvert.DeserializeObject<TData>(text);
                if (Link.IsHost) onServerReceived?.Invoke(data, from);
                else onClientReceived?.Invoke(data);
            };
            return new LNetworkMessage<TData> { _name = identifier };
        }

        public void SendClients(TData data)
        {
            var line = Line(data);
            foreach (var id in Link.Clients()) Link.Send(id, line);
        }

        public void SendClient(TData data, ulong clientId) => Link.Send(clientId, Line(data));
        /// <summary>Reaches the host, which learns the sender's client id from the connection.</summary>
        public void SendServer(TData data) => Link.Send(Link.HostId, Line(data));

        private string Line(TData data) => _name + "\t" + JsonConvert.SerializeObject(data);
    }

    /// <summary>The stand-in's transport: the example hosts or joins on a loopback port.</summary>
    public static class Link
    {
        internal const ulong HostId = 0;
        internal static readonly Dictionary<string, Action<string, ulong>> Handlers = new Dictionary<string, Action<string, ulong>>();
        private static readonly ConcurrentQueue<(ulong From, string Line)> Inbox = new ConcurrentQueue<(ulong, string)>();
        private static readonly Dictionary<ulong, StreamWriter> Peers = new Dictionary<ulong, StreamWriter>();
        private static ulong _lastId;
        internal static bool IsHost;

        /// <summary>Listens on 127.0.0.1 at the port; each client that connects gets the next id.</summary>
        public static void Host(int port)
        {
            IsHost = true;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    ulong id;
                    lock (Peers) { id = ++_lastId; Peers[id] = new StreamWriter(client.GetStream()) { AutoFlush = true }; }
                    Read(client, id);
                }
            });
        }

        /// <summary>False when nothing listens there: messages then go nowhere.</summary>
        public static bool Join(int port)
        {
            try
            {
                var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                lock (Peers) Peers[HostId] = new StreamWriter(client.GetStream()) { AutoFlush = true };
                Read(client, HostId);
                return true;
            }
            catch (SocketException) { return false; }
        }

        internal static List<ulong> Clients() { lock (Peers) return IsHost ? new List<ulong>(Peers.Keys) : new List<ulong>(); }

        internal static void Send(ulong to, string line)
        {
            lock (Peers)
            {
                if (!Peers.TryGetValue(to, out var w)) return;
                try { w.WriteLine(line); }
                catch (IOException) { Peers.Remove(to); }
            }
        }

        /// <summary>Called by the frame loop: hands what arrived to the handlers.</summary>
        public static void Deliver()
        {
            while (Inbox.TryDequeue(out var m))
            {
                var tab = m.Line.IndexOf('\t');
                if (tab > 0 && Handlers.TryGetValue(m.Line.Substring(0, tab), out var handler)) handler(m.Line.Substring(tab + 1), m.From);
            }
        }

        private static void Read(TcpClient client, ulong from) => Background(() =>
        {
            try
            {
                var reader = new StreamReader(client.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null) Inbox.Enqueue((from, line));
            }
            catch (IOException) { }
            lock (Peers) Peers.Remove(from);
        });

        private static void Background(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();
    }
}
