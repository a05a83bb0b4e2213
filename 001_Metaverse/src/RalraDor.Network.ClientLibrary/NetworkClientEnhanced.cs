/*
 * Connects one user to a server over both TCP and UDP and carries text messages on both.
 * SendMessage serializes a NetworkMessage as UTF-8 and writes it to the TCP stream or sends it as
 * a UDP datagram. Two background threads read the sockets, split the incoming text on a terminator
 * and push NetworkMessages into one concurrent queue. ProcessQueuedIO empties that queue on the
 * caller's thread. Dispose sets a flag before closing both sockets, so the reader threads can tell
 * a shutdown from a lost connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.Network.ClientLibrary
{
    /// <summary>
    /// The game server's client: sends NetworkMessages by TCP when they require a reliable connection and by UDP otherwise,
    /// queues what arrives on both and raises IncomingNetworkMessageEvent from ProcessQueuedIO, on the game thread.
    /// </summary>
    public class NetworkClientEnhanced : NetworkClient
    {
        /// <summary>
        /// Both readers split incoming text on this terminator to find where one message ends and
        /// the next begins.
        /// </summary>
        private const string MessageEnd = "¨¨";

        private readonly int _userId;
        private readonly TcpClient _tcpClient;
        private readonly NetworkStream _tcpStream;
        private readonly UdpClient _udpClient;
        /// <summary>
        /// Filled by the two reader threads and drained by ProcessQueuedIO; the concurrent queue
        /// lets these threads share it without locks.
        /// </summary>
        private readonly ConcurrentQueue<NetworkMessage> _incomingMessages = new ConcurrentQueue<NetworkMessage>();
        /// <summary>
        /// Set before the sockets close, so the readers' failed reads are not logged as a lost
        /// connection.
        /// </summary>
        private bool _isDisposed = false;

        /// <summary>
        /// Connects the user to the configured server by TCP and UDP.
        /// </summary>
        public NetworkClientEnhanced(int userId, Configuration configuration)
        {
            _userId = userId;
            _tcpClient = new TcpClient(configuration.AsyncNetworkServerIP, configuration.AsyncNetworkServerTcpPort);
            _tcpStream = _tcpClient.GetStream();
            _udpClient = new UdpClient(configuration.AsyncNetworkServerIP, configuration.AsyncNetworkServerUdpPort);
            // Background threads do not keep the process alive once the foreground threads end.
            new Thread(ReadTcp) { IsBackground = true }.Start();
            new Thread(ReadUdp) { IsBackground = true }.Start();

            // one datagram tells the server this client's UDP endpoint
            SendMessage("UDP_REGISTER", false);
            Logger.Info("NetworkClientEnhanced: user {0} connected to {1} (tcp {2}, udp {3})", userId,
                configuration.AsyncNetworkServerIP, configuration.AsyncNetworkServerTcpPort, configuration.AsyncNetworkServerUdpPort);
        }

        /// <summary>
        /// Raises IncomingNetworkMessageEvent for every message queued since the last call.
        /// </summary>
        public override void ProcessQueuedIO()
        {
            while (_incomingMessages.TryDequeue(out NetworkMessage message))
            {
                // For example, "WelcomeInZone_7" sets CurrentZoneId to "7". The zone is updated
                // before the event is raised, so handlers already see the new zone.
                if (message.MessageValue.StartsWith("WelcomeInZone_"))
                    CurrentZoneId = message.MessageValue.Split('_')[1];

                IncomingNetworkMessageEvent?.Invoke(this, new NetworkMessageEventArgs { Message = message });
            }
        }

        /// <summary>
        /// Sends a message from this user, by TCP when it requires a reliable connection, by UDP otherwise.
        /// </summary>
        public override void SendMessage(string messageValue, bool requireReliableConnection, NetworkMessageType messageType = default, List<int> destinationsIds = null)
        {
            var message = new NetworkMessage(_userId, requireReliableConnection, messageType, messageValue, destinationsIds: destinationsIds);
            byte[] bytes = Encoding.UTF8.GetBytes(message.Serialize());
            // The caller's reliability flag picks the socket.
            if (requireReliableConnection)
                _tcpStream.Write(bytes, 0, bytes.Length);
            else
                _udpClient.Send(bytes, bytes.Length);
        }

        /// <summary>
        /// Closes both connections.
        /// </summary>
        public override void Dispose()
        {
            _isDisposed = true;
            _tcpClient.Close();
            _udpClient.Close();
        }

        private void ReadTcp()
        {
            // The decoder keeps a multi-byte UTF-8 character that is split across two reads until
            // its remaining bytes arrive.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] buffer = new byte[8192];
            // Sized with GetMaxCharCount so that decoding a full buffer cannot overflow the char
            // array.
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            string pending = string.Empty;
            try
            {
                int count;
                // Read returns 0 when the server closes the connection, which ends the loop
                // without an exception.
                while ((count = _tcpStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending += new string(chars, 0, decoder.GetChars(buffer, 0, count, chars, 0));
                    string[] messages = pending.Split(MessageEnd);
                    // The last piece is text after the final terminator, which is still
                    // incomplete. For example, "a¨¨b" gives ["a", "b"]: "a" is queued and "b"
                    // waits for the next read.
                    for (int i = 0; i < messages.Length - 1; i++)
                        _incomingMessages.Enqueue(new NetworkMessage(messages[i]));
                    pending = messages[messages.Length - 1];
                }
            }
            catch (Exception e)
            {
                if (!_isDisposed)
                    Logger.Warning("NetworkClientEnhanced: tcp connection lost: {0}", e.Message);
            }
        }

        private void ReadUdp()
        {
            var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    // Each datagram is decoded on its own. Receive overwrites remoteEndPoint with
                    // the sender's address.
                    string datagram = Encoding.UTF8.GetString(_udpClient.Receive(ref remoteEndPoint));
                    // RemoveEmptyEntries drops the empty piece that follows a trailing terminator.
                    foreach (string message in datagram.Split(MessageEnd, StringSplitOptions.RemoveEmptyEntries))
                        _incomingMessages.Enqueue(new NetworkMessage(message));
                }
            }
            catch (Exception e)
            {
                if (!_isDisposed)
                    Logger.Warning("NetworkClientEnhanced: udp connection lost: {0}", e.Message);
            }
        }
    }
}
