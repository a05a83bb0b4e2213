/*
 * Runs a GameServer in-process on free ports with two clients that create and join a room. It
 * checks the server's replies and passes relayed messages, sent reliably and unreliably, through a
 * MessagesRouter to a recording consumer. The clients deliver incoming messages only when Next
 * calls ProcessQueuedIO, so every read goes through Next. It also checks how a route with no
 * message part is parsed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Network.ClientLibrary;
using RalraDor.Network.CommonLibrary;
using RalraDor.Network.Server;
using Xunit;

namespace RalraDor.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Records each message the router hands it, in order.
        /// </summary>
        private class Consumer : IMessageConsumer
        {
            public List<InGameMessage> Received = new List<InGameMessage>();

            public void ProcessMessage(InGameMessage message)
            {
                Received.Add(message);
            }
        }

        /// <summary>
        /// Polls up to 1000 times at 10 ms intervals, about 10 s, pumping the client's IO until its
        /// event fills the inbox. An inbox still empty after that makes Dequeue throw and fails the
        /// test. It also checks the reliability flag the message arrived with.
        /// </summary>
        private static string Next(NetworkClientEnhanced client, Queue<NetworkMessage> inbox, bool reliable = true)
        {
            for (int i = 0; i < 1000 && inbox.Count == 0; i++)
            {
                Thread.Sleep(10);
                client.ProcessQueuedIO();
            }
            NetworkMessage message = inbox.Dequeue();
            Assert.Equal(reliable, message.RequireReliableConnection);
            return message.MessageValue;
        }

        [Fact]
        public void ClientsMeetInARoomAndRelayRoutedMessages()
        {
            // Port 0 lets the system pick free ports, which TcpPort and UdpPort report back.
            GameServer server = GameServer.Start(0, 0);
            var configuration = new Configuration { AsyncNetworkServerIP = "127.0.0.1", AsyncNetworkServerTcpPort = server.TcpPort, AsyncNetworkServerUdpPort = server.UdpPort };
            var a = new NetworkClientEnhanced(1, configuration);
            var b = new NetworkClientEnhanced(2, configuration);
            var inboxA = new Queue<NetworkMessage>();
            var inboxB = new Queue<NetworkMessage>();
            a.IncomingNetworkMessageEvent = (sender, e) => inboxA.Enqueue(e.Message);
            b.IncomingNetworkMessageEvent = (sender, e) => inboxB.Enqueue(e.Message);
            try
            {
                a.SendMessage("CREATE_ROOM=I-x", true);
                string welcome = Next(a, inboxA);
                Assert.Equal("WelcomeInZone_" + a.CurrentZoneId, welcome);
                // The room's creator, user 1, is named its authority.
                Assert.Equal(new InGameMessage("@/Room/DefineAuthoritativeUserId", "1").RawMessage, Next(a, inboxA));

                b.SendMessage("CREATE_ROOM=I-x", true);
                // A second create with the same room name is refused.
                Assert.Equal("RoomAlreadyExists=x", Next(b, inboxB));
                b.SendMessage("JOIN_ROOM=x", true);
                // The joiner gets the same welcome and so the same zone. Its authority is still
                // user 1.
                Assert.Equal(welcome, Next(b, inboxB));
                Assert.Equal(new InGameMessage("@/Room/DefineAuthoritativeUserId", "1").RawMessage, Next(b, inboxB));

                var router = new MessagesRouter();
                var consumer = new Consumer();
                router.RegisterConsumer("@/UserAction/MoveInfo", consumer);
                // The payload holds several separator characters and must pass through the relay
                // unchanged.
                string moveInfo = "Player1[[**]]1001[[**]]1.5;2|3,-4";
                a.SendMessage(new InGameMessage("@/UserAction/MoveInfo", moveInfo).RawMessage, true);
                router.RouteMessage(new InGameMessage(Next(b, inboxB)));
                // Sent unreliably, so Next expects the flag to be false.
                a.SendMessage(new InGameMessage("@/UserAction/MoveInfo", "by udp").RawMessage, false);
                router.RouteMessage(new InGameMessage(Next(b, inboxB, false)));

                // Both messages arrive in the order they were sent, each with its payload
                // unchanged.
                Assert.Equal(new[] { moveInfo, "by udp" }, consumer.Received.ConvertAll(m => m.Message));
                Assert.Equal("@/UserAction/MoveInfo", consumer.Received[0].Route);
            }
            finally
            {
                a.Dispose();
                b.Dispose();
                server.Stop();
            }
        }

        [Fact]
        public void BareRouteParsesWithAnEmptyMessage()
        {
            // A route with no message part parses to an empty message.
            var message = new InGameMessage("@/WallClock/Reset");
            Assert.Equal("@/WallClock/Reset", message.Route);
            Assert.Equal("", message.Message);
        }
    }
}
