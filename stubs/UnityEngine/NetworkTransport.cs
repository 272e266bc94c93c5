// Stand-in for the Unity engine's networking (UnityEngine.Networking), which cannot be had here.
// NetworkTransport sends one message a datagram over plain UDP. The web host (AddWebsocketHost)
// takes plain UDP datagrams too, not WebSocket. A datagram from an address that a host has not
// seen is its ConnectEvent; an empty datagram is the DisconnectEvent of its connection.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
    public class GlobalConfig
    {
    }

    public enum QosType
    {
        Reliable,
        ReliableFragmented
    }

    public class ConnectionConfig
    {
        byte channels;

        public ushort FragmentSize { get; set; }
        public string SSLCertFilePath { get; set; }
        public string SSLCAFilePath { get; set; }
        public string SSLPrivateKeyFilePath { get; set; }

        /// <summary>
        /// Ignores the QosType and only hands out ids 0, 1, 2 in turn, so every channel is plain
        /// UDP, without Unity's reliable delivery or fragmentation.
        /// </summary>
        public byte AddChannel(QosType value)
        {
            return channels++;
        }
    }

    public class HostTopology
    {
        /// <summary>
        /// Ignores maxDefaultConnections, which Unity enforces, so any number of addresses may
        /// connect here.
        /// </summary>
        public HostTopology(ConnectionConfig defaultConfig, int maxDefaultConnections)
        {
        }
    }

    public enum NetworkEventType
    {
        DataEvent,
        ConnectEvent,
        DisconnectEvent,
        Nothing
    }

    public static class NetworkTransport
    {
        class Host
        {
            public Socket Socket;
            public int NextConnection = 1;
            public Dictionary<EndPoint, int> Connections = new Dictionary<EndPoint, int>();
            public Dictionary<int, IPEndPoint> Addresses = new Dictionary<int, IPEndPoint>();
        }

        // WrongConnection, as Unity's NetworkError names it.
        const byte WrongConnection = 2;

        static List<Host> hosts = new List<Host>();
        static byte[] datagram = new byte[65535];
        // A datagram already taken from a socket: the one whose ConnectEvent was reported last.
        static (int host, EndPoint from, byte[] data)? pending;

        public static void Init(GlobalConfig config)
        {
        }

        public static int AddHost(HostTopology topology, int port, string ip)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
            hosts.Add(new Host() { Socket = socket });
            return hosts.Count - 1;
        }

        public static int AddWebsocketHost(HostTopology topology, int port, string ip)
        {
            return AddHost(topology, port, ip);
        }

        public static NetworkEventType Receive(out int hostId, out int connectionId, out int channelId, byte[] buffer, int bufferSize, out int receivedSize, out byte error)
        {
            // channelId always stays 0 in this stub, and Send ignores its channelId, so a
            // message's channel is lost.
            hostId = connectionId = channelId = receivedSize = 0;
            error = 0;
            for (int i = 0; pending == null && i < hosts.Count; i++)
            {
                if (hosts[i].Socket.Poll(0, SelectMode.SelectRead))
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int size = hosts[i].Socket.ReceiveFrom(datagram, ref from);
                    pending = (i, from, datagram.AsSpan(0, size).ToArray());
                }
            }
            if (pending == null)
                return NetworkEventType.Nothing;

            var (h, endPoint, data) = pending.Value;
            Host host = hosts[h];
            hostId = h;
            if (!host.Connections.TryGetValue(endPoint, out connectionId))
            {
                connectionId = host.NextConnection++;
                host.Connections.Add(endPoint, connectionId);
                host.Addresses.Add(connectionId, (IPEndPoint)endPoint);
                return NetworkEventType.ConnectEvent;
            }
            pending = null;
            // An empty datagram is the only way a connection ends here, and unlike Unity, a silent
            // peer never times out.
            if (data.Length == 0)
            {
                host.Connections.Remove(endPoint);
                host.Addresses.Remove(connectionId);
                return NetworkEventType.DisconnectEvent;
            }
            // A datagram longer than bufferSize is cut short with error 0 in this stub, where
            // Unity reports MessageToLong.
            receivedSize = Math.Min(data.Length, bufferSize);
            Array.Copy(data, buffer, receivedSize);
            return NetworkEventType.DataEvent;
        }

        public static bool Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
        {
            IPEndPoint address = FindAddress(hostId, connectionId);
            error = WrongConnection;
            if (address == null)
                return false;
            hosts[hostId].Socket.SendTo(buffer, 0, size, SocketFlags.None, address);
            error = 0;
            return true;
        }

        public static void GetConnectionInfo(int hostId, int connectionId, out string address, out int port, out Types.NetworkID network, out Types.NodeID dstNode, out byte error)
        {
            IPEndPoint endPoint = FindAddress(hostId, connectionId);
            address = endPoint?.Address.ToString() ?? "";
            port = endPoint?.Port ?? 0;
            network = 0;
            dstNode = 0;
            error = endPoint == null ? WrongConnection : (byte)0;
        }

        static IPEndPoint FindAddress(int hostId, int connectionId)
        {
            IPEndPoint address = null;
            if (hostId >= 0 && hostId < hosts.Count)
                hosts[hostId].Addresses.TryGetValue(connectionId, out address);
            return address;
        }
    }
}

namespace UnityEngine.Networking.Types
{
    public enum NetworkID : ulong
    {
    }

    public enum NodeID : ushort
    {
    }
}
