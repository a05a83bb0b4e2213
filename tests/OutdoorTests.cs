/*
 * Exercises the outdoor scene's game logic in isolation: the orchestrator's timed states, the
 * airlock and vortex animations, drone invasions and choregraphies, the path finder and the
 * simulated players. Every test shares one Recorder that serves both as the game context's network
 * client and as a routed-message consumer, so sends and routings land in one log, in call order,
 * which TakeLog drains between assertions. Scene objects are built by Node and WithSounds over
 * Godot nodes. Time is driven either by calling a component's Update with a step or by Frames,
 * which fixes Time's delta at 0.1 s and calls the reactor's update hook repeatedly.
 */
using System.Collections.Generic;
using System.Reflection;
using Godot;
using RalraDor.Metaverse;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.CommonLibrary.CyrilorGames.Interpreter;
using RalraDor.Metaverse.CommonLibrary.Outdoor;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Metaverse.FakeUnity.TMPro;
using RalraDor.Network.CommonLibrary;
using Xunit;
using Vector3 = RalraDor.Metaverse.FakeUnity.Vector3;

namespace RalraDor.Tests
{
    /// <summary>
    /// Shares the Godot collection, so xunit does not run these tests in parallel with the other
    /// test classes that build Godot nodes.
    /// </summary>
    [Collection("Godot")]
    public class OutdoorTests
    {
        // Records what is sent to the network and what is routed to it.
        private class Recorder : NetworkClient, IMessageConsumer
        {
            /// <summary>
            /// Entries are prefixed "sent " or "routed ", so one list shows both directions in the
            /// order the calls happened.
            /// </summary>
            public List<string> Log = new List<string>();
            public override void ProcessQueuedIO() { }
            /// <summary>
            /// Only the message text is kept; reliability, message type and destinations are
            /// ignored.
            /// </summary>
            public override void SendMessage(string messageValue, bool requireReliableConnection, NetworkMessageType messageType = default, List<int> destinationsIds = null) => Log.Add("sent " + messageValue);
            public override void Dispose() { }
            public void ProcessMessage(InGameMessage message) => Log.Add("routed " + message.RawMessage);
        }

        /// <summary>
        /// xunit builds a new class instance for each test, so each test starts with a fresh
        /// recorder and an empty log.
        /// </summary>
        private readonly Recorder _recorder = new Recorder();
        private readonly GameContext _gameContext;
        private readonly SceneryNetworkController _networkController;

        public OutdoorTests()
        {
            // The context's network client is the recorder, so anything sent through this context
            // lands in the log as "sent ...".
            _gameContext = new GameContext(false) { NetworkClient = _recorder };
            // Built over the same context and flagged as connected; the orchestrator, vortex,
            // maestro and players controller below all receive it.
            _networkController = new SceneryNetworkController(_gameContext, "Test") { IsConnected = true };
        }

        /// <summary>
        /// Wraps a new named Node3D in a GameObject and optionally parents it; names matter because
        /// the tests find children by name with transform.Find.
        /// </summary>
        private static GameObject Node(string name, GameObject parent = null)
        {
            GameObject go = new GameObject();
            go.BuildFromGodotNode3D(go, new Node3D { Name = name });
            if (parent != null)
                go.transform.parent = parent.transform;
            return go;
        }

        /// <summary>
        /// Adds one child per name, each carrying an AudioSource, and returns the parent so the
        /// call can be chained.
        /// </summary>
        private static GameObject WithSounds(GameObject go, params string[] names)
        {
            foreach (string name in names)
                Node(name, go).AddComponent<AudioSource>();
            return go;
        }

        // Runs the reactor's updates of a behaviour for some seconds of 0.1 s frames.
        private static void Frames(IEngineReactorBehaviour behaviour, float seconds)
        {
            // Time's delta is set through the non-public static SetDeltaTime by reflection, before
            // any frame runs.
            typeof(Time).GetMethod("SetDeltaTime", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { 0.1f });
            // Rounding instead of truncating keeps a product such as 0.7 * 10 from falling just
            // short of 7 and losing a frame; 5.5 s runs 55 frames.
            for (int i = 0; i < (int)System.Math.Round(seconds * 10); i++)
                behaviour.OnUpdateByReactor();
        }

        private List<string> TakeLog()
        {
            // The log is copied before it is cleared, so the returned list keeps its entries.
            List<string> log = new List<string>(_recorder.Log);
            _recorder.Log.Clear();
            return log;
        }

        [Fact]
        public void OrchestratorRunsItsTimedStatesAsAuthorityAndReplaysReceivedStatesOtherwise()
        {
            // The other controllers' routes go to the recorder, so their messages show up as
            // "routed ..." instead of acting on real objects.
            var router = new MessagesRouter();
            foreach (string route in new[] { "@/BigAirlock/OpenDoors", "@/BigAirlock/CloseDoors", "@/FlyingDrones/StartInvasion", "@/FlyingDrones/StopInvasion", "@/WallClock/SetDisplay", "@/WallClock/Reset" })
                router.RegisterConsumer(route, _recorder);
            GameObject wallClock = Node("WallClock");
            TextMeshPro display = Node("TmpText", wallClock).AddComponent<TextMeshPro>();
            WallClockController clock = wallClock.AddComponent<WallClockController>();
            clock.OnAwakeByReactor();
            // Registered on the same routes as the recorder; the log still shows "routed" while
            // the display also changes, so a route with two consumers reaches both.
            router.RegisterConsumer("@/WallClock/SetDisplay", clock);
            router.RegisterConsumer("@/WallClock/Reset", clock);
            var orchestrator = new OutdoorGameOrchestrator();
            orchestrator.Initialize(_gameContext, router, _networkController);
            // As authority it steps through the states itself and sends each state change and
            // clock value to the network.
            orchestrator.SetAuthority(true);
            // Four 0.25 s updates per second: Run(10) is 40 updates and Run(0.25f) exactly one.
            void Run(float seconds) { for (int i = 0; i < seconds * 4; i++) orchestrator.Update(0.25f); }
            // What entering the waiting state produces: the state is announced, the airlock
            // opening is routed, and the clock reset is routed locally and also sent.
            string[] waiting = { "sent @/Orchestrator/EnterState§WaitingForAttack", "routed @/BigAirlock/OpenDoors§65536", "routed @/WallClock/Reset", "sent @/WallClock/Reset" };

            Run(0.25f);
            Assert.Equal(waiting, TakeLog());
            Assert.Equal("--:--", display.text);
            // Each of these timed states lasts just over 10 s: ten seconds of updates log nothing,
            // and the single update after them enters the next state.
            Run(10);
            Assert.Empty(TakeLog());
            Run(0.25f);
            Assert.Equal(new[] { "sent @/Orchestrator/EnterState§AttackStarting" }, TakeLog());
            Run(10);
            Assert.Empty(TakeLog());
            Run(0.25f);
            Assert.Equal(new[] { "sent @/Orchestrator/EnterState§AttackInProgress", "routed @/BigAirlock/CloseDoors", "routed @/FlyingDrones/StartInvasion" }, TakeLog());
            // The countdown shows 59 one update after the attack begins, and each value is both
            // routed to the local clock and sent.
            Run(0.25f);
            Assert.Equal(new[] { "routed @/WallClock/SetDisplay§59", "sent @/WallClock/SetDisplay§59" }, TakeLog());
            Assert.Equal("00:59", display.text);
            Run(60);
            List<string> log = TakeLog();
            // Values 58 down to 0 give 59 routed-and-sent pairs, 118 entries; the state change and
            // the invasion stop make 120.
            Assert.Equal(59 * 2 + 2, log.Count);
            Assert.Equal(new[] { "sent @/WallClock/SetDisplay§0", "sent @/Orchestrator/EnterState§AttackFinishing", "routed @/FlyingDrones/StopInvasion" }, log.GetRange(log.Count - 3, 3));
            Assert.Equal("00:00", display.text);
            // The finishing state lasts just over 15 s before the cycle returns to waiting.
            Run(15);
            Assert.Empty(TakeLog());
            Run(0.25f);
            Assert.Equal(waiting, TakeLog());
            Assert.Equal("--:--", display.text);

            // A second orchestrator, never given authority, is fed the state through the router as
            // if it had been received from the network.
            var follower = new OutdoorGameOrchestrator();
            follower.Initialize(_gameContext, router, _networkController);
            router.RegisterConsumer("@/Orchestrator/EnterState", follower);
            router.RouteMessage(new InGameMessage("@/Orchestrator/EnterState§AttackInProgress"));
            // One long update replays the received state's local actions once and sends nothing:
            // only the two routings are logged.
            follower.Update(100);
            Assert.Equal(new[] { "routed @/BigAirlock/CloseDoors", "routed @/FlyingDrones/StartInvasion" }, TakeLog());
        }

        [Fact]
        public void TheLandingAndInterpreterSceneriesSkipTheReactorsUpdatesUntilTheyAreInitialized()
        {
            GameObject scenery = Node("Scenery");
            // Passes as long as these update calls return without throwing on components whose
            // Initialize was never called.
            scenery.AddComponent<LandingScenery>().OnUpdateByReactor();
            scenery.AddComponent<InterpreterScenery>().OnUpdateByReactor();
        }

        [Fact]
        public void BigAirlockOpensItsDoorsKeepsThemOpenForTheGivenTimeAndClosesThem()
        {
            // Builds the airlock's parts under one parent: two door nodes, a switch and two sound
            // children, under the names the test relies on.
            GameObject sas = WithSounds(Node("sas-ensemble"), "OpenCloseAudioSource", "OpenDoorAlarmAudioSource");
            Transform left = Node("porte-gauche", sas).transform;
            Transform right = Node("porte-droite", sas).transform;
            Node("DoorOpenSwitch", sas).AddComponent<DoorOpenSwitchScript>();
            BigAirlockController airlock = sas.AddComponent<BigAirlockController>();
            airlock.Initialize(_gameContext);
            airlock.OnAwakeByReactor();

            airlock.ProcessMessage(new InGameMessage("@/BigAirlock/OpenDoors", "8"));
            // Six seconds are enough for both doors to reach their open positions, 3.5 on either
            // side of z 0.
            Frames(airlock, 6);
            Assert.Equal(BigAirlockController.DoorsOpenState.Open, airlock.OpenState);
            Assert.Equal(3.5f, left.position.z, 0.01);
            Assert.Equal(-3.5f, right.position.z, 0.01);
            // they are kept open for 8 s once they are open
            Frames(airlock, 7);
            Assert.Equal(BigAirlockController.DoorsOpenState.Open, airlock.OpenState);
            Frames(airlock, 1);
            Assert.Equal(BigAirlockController.DoorsOpenState.Closing, airlock.OpenState);
            // Closing completes within 5.5 s and brings the left door back to z 0.
            Frames(airlock, 5.5f);
            Assert.Equal(BigAirlockController.DoorsOpenState.Closed, airlock.OpenState);
            Assert.Equal(0, left.position.z, 0.01);

            // turned back while opening, they close from where they are
            airlock.ProcessMessage(new InGameMessage("@/BigAirlock/OpenDoors", "8"));
            Frames(airlock, 2);
            airlock.ProcessMessage(new InGameMessage("@/BigAirlock/CloseDoors"));
            // One closing frame after 2 s of opening leaves the left door at 1.33, short of its
            // 3.5 open position and still away from 0.
            Frames(airlock, 0.1f);
            Assert.Equal(1.33f, left.position.z, 0.01);
        }

        [Fact]
        public void VortexOpensAndCloses()
        {
            VortexController vortex = WithSounds(Node("Vortex_0"), "OpenAudioSource", "CloseAudioSource").AddComponent<VortexController>();
            vortex.OnAwakeByReactor();
            // Index 0 and the shared network controller; Open and Close are then called directly
            // rather than through messages.
            vortex.Initialize(_gameContext, 0, _networkController);

            vortex.Open();
            // Opening takes between 4.5 and 5.2 s and ends with the vortex scaled to 7.5 on x;
            // closing takes between 1.5 and 2.2 s and ends at scale 0.
            Frames(vortex, 4.5f);
            Assert.Equal(VortexController.VortexOpenState.Opening, vortex.OpenState);
            Frames(vortex, 0.7f);
            Assert.Equal(VortexController.VortexOpenState.Open, vortex.OpenState);
            Assert.Equal(7.5f, vortex.transform.localScale.x, 0.01);
            vortex.Close();
            Frames(vortex, 1.5f);
            Assert.Equal(VortexController.VortexOpenState.Closing, vortex.OpenState);
            Frames(vortex, 0.7f);
            Assert.Equal(VortexController.VortexOpenState.Closed, vortex.OpenState);
            Assert.Equal(0, vortex.transform.localScale.x, 0.01);
        }

        [Fact]
        public void AnInvasionRestartedBeforeTheDronesOfTheLastOneLeftKeepsItsVortexesOpening()
        {
            // The maestro is given the Outdoor node, with a drone container and six named vortexes
            // plus a siren sound under it.
            GameObject container = Node("Outdoor");
            Node("_dronesContainer", container);
            GameObject vortexes = WithSounds(Node("vortexes", container), "AttackDetectedSirenAudioSource");
            for (int i = 0; i < 6; i++)
                WithSounds(Node("Vortex_" + i, vortexes), "OpenAudioSource", "CloseAudioSource").AddComponent<VortexController>().OnAwakeByReactor();
            var maestro = new OutdoorFlyingDronesChoregraphyMaestro(_gameContext, container, _networkController);

            // Stop followed at once by start, with no update between them: after the next update
            // the last vortex must still be opening.
            maestro.ProcessMessage(new InGameMessage("@/FlyingDrones/StopInvasion"));
            maestro.ProcessMessage(new InGameMessage("@/FlyingDrones/StartInvasion"));
            maestro.Update(0.1f);
            Assert.Equal(VortexController.VortexOpenState.Opening, vortexes.transform.Find("Vortex_5").GetComponent<VortexController>().OpenState);
        }

        [Fact]
        public void PathFinderFindsTheShortestPathOverTheOutdoorNodesAndNoneBetweenUnconnectedNodes()
        {
            // The outdoor node graph is shared static data; the expected path lists both ends and
            // every node in between.
            Dictionary<string, PathFinderNode> nodes = OutdoorGameElements.PathFinderNodes;
            Assert.True(new PathFinder(nodes).GetPathFomNodeToNode(nodes["0010"], nodes["0021"], out List<string> path));
            Assert.Equal(new[] { "0010", "0009", "0008", "0007", "0012", "0013", "0014", "0020", "0021" }, path);

            // Two pairs linked only to each other, so a and d lie on different islands.
            var islands = new Dictionary<string, PathFinderNode>
            {
                { "a", new PathFinderNode("a", Vector3.zero, new List<string> { "b" }) },
                { "b", new PathFinderNode("b", Vector3.zero, new List<string> { "a" }) },
                { "c", new PathFinderNode("c", Vector3.zero, new List<string> { "d" }) },
                { "d", new PathFinderNode("d", Vector3.zero, new List<string> { "c" }) },
            };
            Assert.False(new PathFinder(islands).GetPathFomNodeToNode(islands["a"], islands["d"], out path));
            // A failed search gives an empty list, not null.
            Assert.Empty(path);
        }

        [Fact]
        public void ChoregraphyStepsThroughEachFormationWithEveryDroneAndSerialisesItsState()
        {
            // Sixteen drones, the count each of the three formations reports as required.
            var drones = new Dictionary<string, OutdoorFlyingDroneIA>();
            foreach (char letter in "ABCDEFGHIJKLMNOP")
                drones[letter.ToString()] = Node("Drone").AddComponent<OutdoorFlyingDroneIA>();

            for (int formation = 0; formation < 3; formation++)
            {
                var choregraphy = new OutdoorFlyingDronesChoregraphy(_gameContext);
                choregraphy.SetControlledDrones(drones);
                // The serialized state is five '|'-separated fields; the test sets the second to
                // the formation and reads the third as the current step.
                choregraphy.SetStateFromSerialized("1|" + formation + "|0|-1|0");
                Assert.Equal(16, choregraphy.GetRequiredDronesCount());
                var steps = new List<string>();
                for (int i = 0; i < 9; i++)
                {
                    // Each step gives every drone a goal: a drone missing from a step would throw.
                    choregraphy.Update(2);
                    steps.Add(choregraphy.GetStateSerialized().Split('|')[2]);
                }
                // Nine 2 s updates go through steps 1 to 7, then wrap to 0 and 1: each formation
                // has eight steps, and each of these updates advances exactly one.
                Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7", "0", "1" }, steps);
            }

            var leader = new OutdoorFlyingDronesChoregraphy(_gameContext);
            leader.SetControlledDrones(drones);
            leader.SetStateFromSerialized("1|2|0|-1|0");
            // Two updates totalling 3 s leave the leader at step 1 of formation 2, with its first
            // field raised from 1 to 2.
            leader.Update(2.5f);
            leader.Update(0.5f);
            string state = leader.GetStateSerialized();
            Assert.Equal("2|2|1|2000|500", state);
            var follower = new OutdoorFlyingDronesChoregraphy(_gameContext);
            follower.SetControlledDrones(drones);
            follower.SetStateFromSerialized("1|0|0|-1|0");
            // Applying the leader's state copies every field but the first, which the follower
            // reports as 3, one above the 2 it received.
            follower.SetStateFromSerialized(state);
            Assert.Equal("3|2|1|2000|500", follower.GetStateSerialized());
            // An older state is skipped.
            follower.SetStateFromSerialized("3|1|0|-1|0");
            // The received first field 3 is not above the follower's own 3, so the formation stays
            // 2 while the follower's first field moves on to 4.
            Assert.Equal("4|2", follower.GetStateSerialized().Substring(0, 3));
        }

        [Fact]
        public void SimulatedPlayersControllerHandsARoutedMessageToThePlayerItNames()
        {
            GameObject container = Node("_simulatedPlayersContainer");
            BPhysicsWorld world = Node("Physics").AddComponent<BPhysicsWorld>();
            // Each player gets a box shape and a rigid body in the shared world under the
            // container, then is initialized with its id as database-controlled.
            SimulatedPlayerIA Player(int id)
            {
                GameObject go = Node("SimulatedPlayer" + id, container);
                go.AddComponent<BBoxShape>();
                go.AddComponent<BRigidBody>().world = world;
                SimulatedPlayerIA player = go.AddComponent<SimulatedPlayerIA>();
                player.Initialize(_gameContext, id, SimulatedPlayerIA.SimulatedPlayerIAMode.DatabaseControlled);
                return player;
            }
            SimulatedPlayerIA seven = Player(7);
            SimulatedPlayerIA eight = Player(8);
            var router = new MessagesRouter();
            var controller = new SimulatedPlayersController(_gameContext, container, _networkController);
            router.RegisterConsumer("@/SimUserAction/MoveToLocation", controller);

            // The payload is the player id 7, the separator [[**]] and the coordinates 10;0;0,
            // which player 7 then moves toward along x.
            router.RouteMessage(new InGameMessage("@/SimUserAction/MoveToLocation", "7[[**]]10;0;0"));
            Frames(seven, 0.3f);
            Frames(eight, 0.3f);
            // Three 0.1 s frames take player 7 from x 0 to 3; player 8, not named in the message,
            // stays at 0.
            Assert.Equal(3, seven.transform.position.x, 0.001);
            Assert.Equal(0, eight.transform.position.x);
        }
    }
}
