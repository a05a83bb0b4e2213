/*
 * Builds a scene from XML with InterpreterBuilder over a live physics world. It then points a
 * JSEngineScreen at the scene's scripts and drives reactor frames by hand, checking what the JS
 * scene API does to objects and bodies. The constructor's order matters: it hooks the logger,
 * builds the scenery and physics world, gives the world to the context, and pumps the build until
 * its callback fires. Only then does it initialise the screen and add the scripts, so the scripts
 * find the built objects. xunit creates a new instance per test, so each test starts from a
 * freshly built scene.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Godot;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.CommonLibrary.EditorUtility;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary;
using Xunit;

namespace RalraDor.Tests
{
    [Collection("Godot")]
    public class JSEngineScreenTests : IDisposable
    {
        // a unit crate falls from y = 3 onto a floor whose top is at y = 1; the scene script reports what it hears
        private const string SceneXml =
            "<scene><script><![CDATA[function report(action, parameters) { BridgeClient.send('scene-test', action, parameters); }\n" +
            "scene.watchGo('Root:Crate', (p, path) => report('position', [path, p.y]));\n" +
            "scene.listenCollision('Root:Crate', (other, path) => report('collision', [path, other]));]]></script>" +
            "<object name='Root' type='group'><children>" +
            "<object name='Floor' import_source='models/box.obj' scale='10;1;10' rigidbody_type='static' rigidbody_mass='0' />" +
            "<object name='Crate' import_source='models/box.obj' position='0;3;0' rigidbody_type='dynamic' rigidbody_mass='1' collision_trigger='true' />" +
            "</children></object></scene>";

        /// <summary>
        /// The context's configuration and physics world are set in the constructor, before the
        /// builder gets the context.
        /// </summary>
        private readonly GameContext _context = new GameContext(false);
        /// <summary>
        /// Field initialisers run before the constructor body, so the scenery root exists when the
        /// constructor hangs children on it.
        /// </summary>
        private readonly GameObject _scenery = Go("InterpreterSceneryView", null);
        private readonly JSEngineScreen _screen;
        private readonly RalraDor.Metaverse.FakeUnity.Transform _root;
        /// <summary>
        /// Holds only messages of category scene-test, which is what the scene script's report
        /// function sends.
        /// </summary>
        private readonly List<WebScreenMessage> _reports = new List<WebScreenMessage>();
        /// <summary>
        /// Receives every logger line through the secondary write action. The last test searches it
        /// for console and ping/pong lines.
        /// </summary>
        private readonly ConcurrentQueue<string> _logs = new ConcurrentQueue<string>();

        /// <summary>
        /// The scene built by the interpreter builder beside the JS engine screen, as CyrilorEditor and
        /// InterpreterGameController set them up, with the scene's script injected after the build.
        /// </summary>
        public JSEngineScreenTests()
        {
            // Hooked first so that lines logged during the build and by the engine are captured.
            Logger.SetSecondaryWriteLogAction(_logs.Enqueue);
            // Loading this scene path yields a new PhysicsShapeGizmoNode.
            ResourceLoader.RegisterScene("res://Scenes/PhysicsShapeGizmoNodeScene.tscn", () => new PhysicsShapeGizmoNode());
            GameObject container = Go("DynamicObjectsContainer", _scenery);
            // The screen object has a collider child that carries the web view controller.
            Go("JSEngineScreenCollider", Go("JSEngineScreen", _scenery)).AddComponent<TouchableCanvasWebViewController>();
            _screen = _scenery.transform.Find("JSEngineScreen").gameObject.AddComponent<JSEngineScreen>();
            EngineReactorPhysicsWorld physics = _scenery.AddComponent<EngineReactorPhysicsWorld>();
            // The world is created over the scenery, and its PhysicWorld is then handed to the
            // context, which also sets up the prefab factory.
            physics.Initialize(_scenery);
            _context.SetBPhysicsWorldAndInstanciatePrefabFactory(physics.PhysicWorld);
            // JS libraries are read from the test output directory.
            _context.Configuration = new Configuration { JSEngineLibrariesBasePath = AppContext.BaseDirectory };

            InterpreterBuilder builder = new InterpreterBuilder(_context, container, null, null);
            builder.SetConstructionFileContent(SceneXml, Path.Combine(AppContext.BaseDirectory, "examples", "scenes", "index.xml"));
            bool built = false; // the first build of a run is slow under x64 emulation
            // Completion is only signalled through the callback, so the loop below pumps
            // builder.Update every 5 ms for up to 300 s.
            builder.Build(() => built = true);
            Stopwatch watch = Stopwatch.StartNew();
            while (!built && watch.Elapsed.TotalSeconds < 300)
            {
                builder.Update();
                Thread.Sleep(5);
            }
            Assert.True(built, "the jobs never drained");
            // The builder puts what it builds under ActiveConstruction in the container, and Root
            // is the XML's top object.
            _root = container.transform.Find("ActiveConstruction/Root");

            _screen.Initialize(_context);
            // Filters out every category except scene-test.
            _screen.MessageReceived += (sender, e) => { if (e.Message.Category == "scene-test") _reports.Add(e.Message); };
            // Adding the scripts after the build lets watchGo and listenCollision resolve
            // Root:Crate.
            _screen.AddScripts(builder.GetScripts());
        }

        public void Dispose()
        {
            // Unhooks this test's queue, so the logger stops writing to it once the test is done.
            Logger.SetSecondaryWriteLogAction(null);
            // Stops the downloader thread that belongs to the prefab factory, which the
            // constructor's SetBPhysicsWorldAndInstanciatePrefabFactory call set up.
            _context.GetPrefabFactoryXml().StopDownloaderThread();
        }

        private static GameObject Go(string name, GameObject parent)
        {
            GameObject go = new GameObject();
            go.BuildFromGodotNode3D(go, new Node3D { Name = name });
            if (parent != null)
                go.transform.parent = parent.transform;
            return go;
        }

        /// <summary>
        /// Runs engine reactor frames on the scenery: awakes and starts the new behaviours, one fixed update (a physics
        /// step) and one update (the bridge's reports to JS, then the JS engine's message pump).
        /// </summary>
        private void Frames(int count)
        {
            // Each frame takes a fresh list of behaviours, so a component added during a frame is
            // picked up on the next one. All new behaviours wake before any of them starts.
            for (int i = 0; i < count; i++)
            {
                List<IEngineReactorBehaviour> behaviours = _scenery.GetComponentsInChildren<IEngineReactorBehaviour>();
                List<IEngineReactorBehaviour> fresh = behaviours.FindAll(b => !b.IsStartedAndAwoken);
                fresh.ForEach(b => b.OnAwakeByReactor());
                fresh.ForEach(b => { b.OnStartByReactor(); b.IsStartedAndAwoken = true; });
                behaviours.ForEach(b => b.OnFixedUpdateByReactor());
                behaviours.ForEach(b => b.OnUpdateByReactor());
            }
        }

        /// <summary>
        /// Joins a report's parameters with spaces. For example, position ['Root:Crate', 3] becomes
        /// "Root:Crate 3".
        /// </summary>
        private List<string> Reported(string action) =>
            _reports.Where(m => m.Action == action).Select(m => string.Join(" ", m.Parameters)).ToList();

        [V8Fact]
        public void ASceneScriptHearsTheWatchedObjectsPositionsAndItsCollisionWithTheFloor()
        {
            Frames(90);

            // The height is the second token, parsed with the invariant culture so the decimal
            // point does not depend on the machine's locale.
            List<float> heights = Reported("position").Select(r => float.Parse(r.Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture)).ToList();
            Assert.All(Reported("position"), r => Assert.StartsWith("Root:Crate ", r));
            // The crate starts at y = 3, so the first report comes at or just below 3.
            Assert.InRange(heights.First(), 2.9f, 3f);
            // After 90 frames, the crate has settled within 0.05 of the floor's top.
            Assert.InRange(heights.Last(), 0.95f, 1.05f);
            // A collision report carries the watched path followed by the other object's name.
            Assert.Equal("Root:Crate Floor", Reported("collision").First());
        }

        [V8Fact]
        public void InstanciateGoAndDestroyGoAddAndRemoveAnObjectUnderActiveConstruction()
        {
            // The object exists as soon as AddScript returns, with no frames run in between.
            _screen.AddScript("scene.instanciateGo('Props/Ball', 'Root', 'Ball', { x: 1, y: 2.5, z: -3 });");
            RalraDor.Metaverse.FakeUnity.Vector3 position = _root.Find("Ball").position;
            Assert.Equal((1f, 2.5f, -3f), (position.x, position.y, position.z));

            _screen.AddScript("scene.destroyGo('Root:Ball');");
            // destroyGo removes the object at once, so Find returns null.
            Assert.Null(_root.Find("Ball"));
        }

        [V8Fact]
        public void SetBodyPositionAndAddBodyImpulseMoveABody()
        {
            RalraDor.Metaverse.FakeUnity.Transform crate = _root.Find("Crate");
            _screen.AddScript("scene.setBodyPosition('Root:Crate', { x: 3, y: 1.5, z: 0 });");
            Frames(30);
            Assert.InRange(crate.position.x, 2.95f, 3.05f);
            // After the move, x stays at 3 and the crate may drop from 1.5 toward its resting
            // height.
            Assert.InRange(crate.position.y, 0.95f, 1.5f);

            _screen.AddScript("scene.addBodyImpulse('Root:Crate', { x: 0, y: 6, z: 0 });");
            Frames(10);
            // An upward impulse of 6 lifts the crate above the height it was placed at.
            Assert.True(crate.position.y > 1.5f, "the impulse did not lift the crate: " + crate.position.y);
        }

        [V8Fact]
        public void TestAsyncCallAnswersEachCallerWithItsValueBack()
        {
            // Each caller's callback receives its own value with __BACK appended.
            _screen.AddScript("['a', 'b'].forEach(v => scene.testAsyncCall(v, answer => report('async', [v, answer])));");
            // The answers come back only while frames run.
            Frames(3);
            Assert.Equal(new[] { "a a__BACK", "b b__BACK" }, Reported("async"));
        }

        [V8Fact]
        public void PingAndPongGoBothWaysAndADebugConsoleInstructionRunsInTheEngine()
        {
            // The instruction is sent as a screen message and runs during the frames that follow.
            // Its var becomes a global that the next script can read.
            _screen.SendMessageToScreen(new WebScreenMessage { Category = "debug-console", Action = "execute-instruction", Parameters = new List<string> { "var answer = 6 * 7; answer" } });
            Frames(3);
            _screen.AddScript("report('answer', [answer]);");

            Assert.Equal(new[] { "42" }, Reported("answer"));
            // The console line logs the instruction's result. The ping and pong lines come from
            // the exchange the engine holds with JS once JS is ready.
            Assert.Contains("[JS Console] 42", _logs);
            Assert.Contains("[V8Engine] C#: Received a ping from JS, sent back a Pong", _logs);
            Assert.Contains("[JS Console] JS: Received a pong from C#", _logs);
            Assert.Contains("[V8Engine] C#: Received a pong from JS", _logs);
        }
    }
}
