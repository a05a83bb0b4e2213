/*
 * Runs two game contexts against a local game server and checks that their scenery network
 * controllers end up in the same room and can pass messages. Each context gets a RecordingClient,
 * which keeps every message string it sends, and connects on the TCP and UDP ports the started
 * server reports. PumpUntil drives the contexts by calling their Update until a condition holds.
 * The test joins the first controller, waits until it reports being connected to the room, then
 * joins the second. It compares zone ids and the second client's send history, then checks that a
 * message from the first reaches the second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Network.ClientLibrary;
using RalraDor.Network.CommonLibrary;
using RalraDor.Network.CommonLibrary.Serializable;
using RalraDor.Network.Server;
using Xunit;

namespace RalraDor.Tests
{
    public class SceneryNetworkTests
    {
        /// <summary>
        /// The network client, keeping what it sends.
        /// </summary>
        private class RecordingClient : NetworkClientEnhanced
        {
            /// <summary>
            /// Holds the messages in the order they were sent, so the test can compare the whole
            /// sequence.
            /// </summary>
            public readonly List<string> Sent = new List<string>();

            public RecordingClient(int userId, Configuration configuration) : base(userId, configuration)
            {
            }

            public override void SendMessage(string messageValue, bool requireReliableConnection, NetworkMessageType messageType = default, List<int> destinationsIds = null)
            {
                // The message is recorded before the base call, so it is listed even if the base
                // send throws.
                Sent.Add(messageValue);
                base.SendMessage(messageValue, requireReliableConnection, messageType, destinationsIds);
            }
        }

        private static GameContext Context(int userId, Configuration configuration)
        {
            GameContext context = new GameContext(false) { Configuration = configuration, UserInfo = new UserInfo() };
            context.UserInfo.LoadUserSettings();
            context.NetworkClient = new RecordingClient(userId, configuration);
            return context;
        }

        private static void PumpUntil(Func<bool> condition, params GameContext[] contexts)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Stops once the condition holds or 10 seconds have passed; the assertion below
            // re-checks the condition, so a timeout fails the test.
            while (!condition() && watch.Elapsed.TotalSeconds < 10)
            {
                // Only the contexts passed in are updated; the other context is not pumped during
                // this wait.
                foreach (GameContext context in contexts)
                    context.Update();
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        [Fact]
        public void TwoControllersMeetInARoomAndPassMessages()
        {
            GameServer server = GameServer.Start(0, 0);
            Configuration configuration = new Configuration { AsyncNetworkServerIP = "127.0.0.1", AsyncNetworkServerTcpPort = server.TcpPort, AsyncNetworkServerUdpPort = server.UdpPort };
            GameContext first = Context(1, configuration);
            GameContext second = Context(2, configuration);
            try
            {
                SceneryNetworkController firstController = new SceneryNetworkController(first, "First");
                SceneryNetworkController secondController = new SceneryNetworkController(second, "Second");
                bool firstWelcomed = false;
                firstController.SceneryNetworkControllerRoomConnected += (sender, args) => firstWelcomed = true;
                List<string> received = new List<string>();
                secondController.SceneryNetworkControllerMessageReceived += (sender, args) => received.Add(args.Message);

                firstController.ConnectToRoomCreateOrJoin("x");
                PumpUntil(() => firstWelcomed, first);
                // The second controller joins only after the first has reported that it is
                // connected to room "x".
                secondController.ConnectToRoomCreateOrJoin("x");
                PumpUntil(() => secondController.IsConnected, second);

                Assert.Equal(firstController.CurrentZoneId, secondController.CurrentZoneId);
                // This is an exact, ordered match on everything the second client sent, so any
                // extra or reordered send fails the test.
                Assert.Equal(new[] { "UDP_REGISTER", "CREATE_ROOM=I-x", "JOIN_ROOM=x", "MY_INFO=Player1" }, ((RecordingClient)second.NetworkClient).Sent);

                // asked again for the room it is in, the first stays connected
                firstController.ConnectToRoomCreateOrJoin("x");
                string hello = new InGameMessage("@/Test/Hello", "from the first").RawMessage;
                firstController.SendMessage(hello);
                // Only the second context is pumped here, because the received event is raised by
                // the second controller.
                PumpUntil(() => received.Contains(hello), second);
            }
            finally
            {
                // These run in finally, so the clients and the server are shut down even when an
                // assertion throws.
                first.NetworkClient.Dispose();
                second.NetworkClient.Dispose();
                server.Stop();
            }
        }
    }
}
