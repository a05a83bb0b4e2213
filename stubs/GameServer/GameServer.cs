// Stand-in for the game's network server (the "async network server" that Configuration and NetworkClientEnhanced connect to):
// zones (rooms) on TCP and UDP on 127.0.0.1, the control strings that SceneryNetworkController sends and awaits, and the relaying
// of every other message to its destinations or to the sender's zone, written from the clients' code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.Network.Server
{
    /// <summary>
    /// The game server stand-in: users create and join zones and exchange NetworkMessages by TCP (reliable) and UDP.
    /// </summary>
    public class GameServer
    {
        private const string MessageEnd = "¨¨";
        private const int ServerId = 0;
        private const int PublicLandingZoneCapacity = 16;

        private class Zone
        {
            public int Id;
            public List<User> Users = new List<User>();
        }

        private class User
        {
            public int UserId = -1;
            public string NickName;
            public TcpClient TcpClient;
            public Zone Zone;
        }

        private readonly object _lock = new object();
        private readonly List<User> _users = new List<User>();
        private readonly Dictionary<string, Zone> _zones = new Dictionary<string, Zone>();
        private readonly Dictionary<int, IPEndPoint> _udpEndPoints = new Dictionary<int, IPEndPoint>();
        private readonly Zone _publicLandingZone;
        private int _lastZoneId = 0;
        private TcpListener _tcpListener;
        private UdpClient _udpClient;

        /// <summary>
        /// The TCP port the server listens on.
        /// </summary>
        public int TcpPort { get; private set; }

        /// <summary>
        /// The UDP port the server listens on.
        /// </summary>
        public int UdpPort { get; private set; }

        private GameServer()
        {
            _publicLandingZone = new Zone { Id = ++_lastZoneId };
        }

        /// <summary>
        /// Runs the server on the TCP and UDP ports given as arguments until Ctrl+C.
        /// </summary>
        public static void Main(string[] args)
        {
            GameServer server = Start(int.Parse(args[0]), int.Parse(args[1]));
            var stopRequested = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopRequested.Set(); };
            stopRequested.Wait();
            server.Stop();
            Logger.FlushAndStop();
        }

        /// <summary>
        /// Starts a server on 127.0.0.1 (a port 0 takes a free port, see TcpPort and UdpPort).
        /// </summary>
        public static GameServer Start(int tcpPort, int udpPort)
        {
            var server = new GameServer();
            server._tcpListener = new TcpListener(IPAddress.Loopback, tcpPort);
            server._tcpListener.Start();
            server._udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            server.TcpPort = ((IPEndPoint)server._tcpListener.LocalEndpoint).Port;
            server.UdpPort = ((IPEndPoint)server._udpClient.Client.LocalEndPoint).Port;
            new Thread(server.AcceptTcpClients) { IsBackground = true }.Start();
            new Thread(server.ReadUdp) { IsBackground = true }.Start();
            Logger.Info("GameServer: listening on 127.0.0.1, tcp {0}, udp {1}", server.TcpPort, server.UdpPort);
            return server;
        }

        /// <summary>
        /// Stops listening and closes every connection.
        /// </summary>
        public void Stop()
        {
            _tcpListener.Stop();
            _udpClient.Close();
            lock (_lock)
            {
                foreach (User user in _users)
                    user.TcpClient.Close();
            }
            Logger.Info("GameServer: stopped");
        }

        private void AcceptTcpClients()
        {
            try
            {
                while (true)
                {
                    var user = new User { TcpClient = _tcpListener.AcceptTcpClient() };
                    lock (_lock)
                        _users.Add(user);
                    new Thread(() => ReadTcp(user)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
        }

        private void ReadTcp(User user)
        {
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] buffer = new byte[8192];
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            string pending = string.Empty;
            try
            {
                NetworkStream stream = user.TcpClient.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending += new string(chars, 0, decoder.GetChars(buffer, 0, count, chars, 0));
                    string[] messages = pending.Split(MessageEnd);
                    for (int i = 0; i < messages.Length - 1; i++)
                    {
                        lock (_lock)
                            ProcessTcpMessage(user, new NetworkMessage(messages[i]));
                    }
                    pending = messages[messages.Length - 1];
                }
            }
            catch (Exception e)
            {
                Logger.Debug("GameServer: tcp connection of user {0} ended: {1}", user.UserId, e.Message);
            }

            lock (_lock)
            {
                _users.Remove(user);
                user.Zone?.Users.Remove(user);
            }
            user.TcpClient.Close();
            Logger.Info("GameServer: user {0} disconnected", user.UserId);
        }

        private void ReadUdp()
        {
            var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    string datagram = Encoding.UTF8.GetString(_udpClient.Receive(ref remoteEndPoint));
                    foreach (string raw in datagram.Split(MessageEnd, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var message = new NetworkMessage(raw);
                        lock (_lock)
                        {
                            // every datagram tells where the sender's UDP messages go (the client sends one at connect)
                            _udpEndPoints[message.SenderId] = remoteEndPoint;
                            User sender = _users.Find(u => u.UserId == message.SenderId);
                            if (message.MessageValue != "UDP_REGISTER" && sender != null)
                                Relay(sender, message, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug("GameServer: udp reading ended: {0}", e.Message);
            }
        }

        private void ProcessTcpMessage(User user, NetworkMessage message)
        {
            // a user is known by the sender id of its messages
            user.UserId = message.SenderId;
            string value = message.MessageValue;

            if (value.StartsWith("CREATE_ROOM=I-"))
            {
                string roomName = value.Substring("CREATE_ROOM=I-".Length);
                if (_zones.ContainsKey(roomName))
                {
                    SendFromServer(user, "RoomAlreadyExists=" + roomName);
                }
                else
                {
                    _zones[roomName] = new Zone { Id = ++_lastZoneId };
                    Logger.Info("GameServer: user {0} created the room {1} (zone {2})", user.UserId, roomName, _zones[roomName].Id);
                    Join(user, _zones[roomName]);
                }
            }
            else if (value.StartsWith("JOIN_ROOM="))
            {
                if (_zones.TryGetValue(value.Substring("JOIN_ROOM=".Length), out Zone zone))
                    Join(user, zone);
                else
                    Logger.Warning("GameServer: user {0} asked to join an unknown room: {1}", user.UserId, value);
            }
            else if (value == "JOIN_PUBLIC_LANDING_ROOM")
            {
                if (_publicLandingZone.Users.Count < PublicLandingZoneCapacity)
                    Join(user, _publicLandingZone);
                else
                    SendFromServer(user, "NoAvailablePublicRoomFound");
            }
            else if (value.StartsWith("MY_INFO="))
            {
                user.NickName = value.Substring("MY_INFO=".Length);
                Logger.Info("GameServer: user {0} is {1}", user.UserId, user.NickName);
            }
            else
            {
                Relay(user, message, true);
            }
        }

        private void Join(User user, Zone zone)
        {
            user.Zone?.Users.Remove(user);
            zone.Users.Add(user);
            user.Zone = zone;
            Logger.Info("GameServer: user {0} joined zone {1}", user.UserId, zone.Id);
            SendFromServer(user, "WelcomeInZone_" + zone.Id);
            // an InGameMessage, route and payload joined by its separator '§': the zone's first user is its authority
            SendFromServer(user, "@/Room/DefineAuthoritativeUserId§" + zone.Users[0].UserId);
        }

        private void Relay(User sender, NetworkMessage message, bool byTcp)
        {
            IEnumerable<User> receivers = message.DestinationsIds.Count > 0
                ? _users.Where(u => message.DestinationsIds.Contains(u.UserId))
                : _users.Where(u => u != sender && u.Zone != null && u.Zone == sender.Zone);
            byte[] bytes = Encoding.UTF8.GetBytes(message.Serialize());
            foreach (User receiver in receivers)
            {
                if (byTcp)
                    SendTcp(receiver, bytes);
                else if (_udpEndPoints.TryGetValue(receiver.UserId, out IPEndPoint endPoint))
                    _udpClient.Send(bytes, bytes.Length, endPoint);
            }
        }

        private void SendFromServer(User user, string messageValue)
        {
            SendTcp(user, Encoding.UTF8.GetBytes(new NetworkMessage(ServerId, true, NetworkMessageType.Misc, messageValue).Serialize()));
        }

        private void SendTcp(User user, byte[] bytes)
        {
            try
            {
                user.TcpClient.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                Logger.Warning("GameServer: cannot send to user {0}: {1}", user.UserId, e.Message);
            }
        }
    }
}
