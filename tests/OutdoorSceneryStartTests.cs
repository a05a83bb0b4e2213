/*
 * Starts outdoor and landing scene clients in one SceneTree, pointed at an in-process GameServer
 * on free ports. The connection settings go through a custom config file written to the temp
 * directory. It checks that a second client's wall clock follows the authority's countdown, that
 * the first landing client becomes the authority for both, that starts on a missing profile fail
 * without throwing, and that resetting a GameContext closes its old connection. The static config
 * and profile paths are changed for each test and restored in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Godot;
using RalraDor.GodotClient.Host;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.TMPro;
using RalraDor.Network.CommonLibrary;
using RalraDor.Network.CommonLibrary.Serializable;
using RalraDor.Network.Server;
using Xunit;

namespace RalraDor.Tests
{
    [Collection("Godot")]
    public class OutdoorSceneryStartTests : IDisposable
    {
        // The starts' clients are pointed at a game server stand-in on free ports.
        private readonly GameServer _server = GameServer.Start(0, 0);
        /// <summary>
        /// Saved so that Dispose can put the static paths back for later tests.
        /// </summary>
        private readonly string _shippedConfig = Configuration.CustomConfigFilePath;
        private readonly string _shippedProfile = UserInfo.ProfileFilePath;

        public OutdoorSceneryStartTests()
        {
            Configuration.CustomConfigFilePath = Path.Combine(Path.GetTempPath(), "starts_custom_config.json");
            // The file holds only the server's IP and the ports chosen at startup.
            File.WriteAllText(Configuration.CustomConfigFilePath, $"{{\"AsyncNetworkServerIP\":\"127.0.0.1\",\"AsyncNetworkServerTcpPort\":{_server.TcpPort},\"AsyncNetworkServerUdpPort\":{_server.UdpPort}}}");
        }

        public void Dispose()
        {
            _server.Stop();
            Configuration.CustomConfigFilePath = _shippedConfig;
            UserInfo.ProfileFilePath = _shippedProfile;
        }

        [Fact]
        public void TheSecondClientsWallClockFollowsTheAuthoritysCountdownAndAFailedStartWaits()
        {
            var tree = new SceneTree();
            var first = Program.BuildOutdoorScene("user_profile_a.json");
            var second = Program.BuildOutdoorScene("user_profile_b.json");
            string Clock(OutdoorSceneryStart start) => start.OutdoorScenery.transform.Find("WallClock").Find("TmpText").GetComponent<TextMeshPro>().text;
            // Runs 0.04 s frames with 10 ms pauses until the condition holds or 10 s of wall time
            // pass, then asserts the condition.
            void RunUntil(Func<bool> condition)
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (!condition() && watch.Elapsed.TotalSeconds < 10)
                {
                    tree.RunFrame(0.04);
                    Thread.Sleep(10);
                }
                Assert.True(condition());
            }
            try
            {
                tree.Root.AddChild(first);
                // The first creates the room, becomes its authority and resets its clock as it starts waiting for the attack.
                RunUntil(() => Clock(first) == "--:--");
                // a theatre screen's message without parameters is taken
                first.OutdoorScenery.transform.Find("TheatreScreen").GetComponent<TheatreScreen>().MessageReceived(null,
                    new WebScreenMessageReceivedEventArgs(new WebScreenMessage { Category = "theatre-screen", Action = "video-finished", Parameters = new List<string>() }));
                tree.Root.AddChild(second);
                // ?. allows for the GameController not existing yet.
                RunUntil(() => second.OutdoorScenery.GameController?.NetworkController.IsConnected == true);
                // The two direct updates are made while holding SceneTree.MainLoopLock.
                lock (SceneTree.MainLoopLock)
                {
                    // 21 s: the attack starts, then is in progress.
                    first.OutdoorScenery.GameController.Update(10.5f);
                    // Two steps of 10.5 s add up to the 21 s the countdown needs.
                    first.OutdoorScenery.GameController.Update(10.5f);
                }
                // Seeing 00:59 and then 00:58 shows the second client's clock counting down on its
                // own frames.
                RunUntil(() => Clock(second) == "00:59");
                RunUntil(() => Clock(second) == "00:58");
            }
            finally
            {
                // The reactors are stopped even when an assertion fails. ?. allows for a start
                // that never made one.
                first._engineReactor?.Stop();
                second._engineReactor?.Stop();
            }

            // A start on a missing profile fails before its scenery: its frames then pass without an exception.
            var failed = Program.BuildOutdoorScene("nosuch.json");
            tree.Root.AddChild(failed);
            Assert.Null(failed.OutdoorScenery);
            // _Process returns normally even though OutdoorScenery is null.
            Assert.Null(Record.Exception(() => failed._Process(0.04)));
        }

        [Fact]
        public void AResetGameContextConnectsAgainAndClosesItsPreviousConnection()
        {
            // The profile is read from the test output directory.
            UserInfo.ProfileFilePath = Path.Combine(AppContext.BaseDirectory, "user_profile_a.json");
            var context = new GameContext();
            NetworkClient previous = context.NetworkClient;
            context.Reset();
            Assert.NotSame(previous, context.NetworkClient);
            // After Reset, sending on the old client throws, which shows its connection was
            // closed.
            Assert.ThrowsAny<Exception>(() => previous.SendMessage("MY_INFO=PlayerA", true));
            context.NetworkClient.Dispose();
        }

        [Fact]
        public void TheFirstLandingClientIsTheSecondsAuthorityAndAFailedStartCloses()
        {
            var tree = new SceneTree();
            var first = Program.BuildLandingScene("user_profile_a.json");
            var second = Program.BuildLandingScene("user_profile_b.json");
            // Reads the private context through reflection to get AuthoritativeUserId.
            int Authority(LandingSceneryStart start) => ((GameContext)typeof(LandingSceneryStart).GetField("_gameContextInstance", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(start)).AuthoritativeUserId;
            try
            {
                tree.Root.AddChild(first);
                // Polls for up to 10 s. The test never calls RunFrame.
                Assert.True(SpinWait.SpinUntil(() => Authority(first) == 1, 10000));
                tree.Root.AddChild(second);
                Assert.True(SpinWait.SpinUntil(() => Authority(second) == 1, 10000));
                // Both clients report the same zone.
                Assert.Equal(first.LandingScenery.GameController.NetworkController.CurrentZoneId, second.LandingScenery.GameController.NetworkController.CurrentZoneId);
            }
            finally
            {
                first._engineReactor?.Stop();
                second._engineReactor?.Stop();
            }

            // A start on a missing profile fails before its reactor: the close request still closes it and stops the logger.
            var failed = Program.BuildLandingScene("nosuch.json");
            tree.Root.AddChild(failed);
            Assert.Null(failed._engineReactor);
            // The close notification is handled without an exception even though there is no
            // reactor.
            Assert.Null(Record.Exception(() => failed._Notification((int)Node.NotificationWmCloseRequest)));
            object logger = typeof(Logger).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Reads the logger's private thread through reflection. Join returning true within 10
            // s shows the close stopped it.
            Assert.True(((Thread)logger.GetType().GetField("_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(logger)).Join(10000));
            // Restarts the logger thread so that later tests still log.
            Logger.EnsureBackgroundThreadIsRunning();
        }
    }
}
