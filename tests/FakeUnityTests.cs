/*
 * Tests the layer that gives Godot Node3D objects a Unity-style GameObject, Transform and
 * component API. It checks that transforms convert between Unity's axes and the Godot node's, that
 * Find and component lookups reach plain Godot child nodes, that the EngineReactor runs behaviour
 * callbacks on its own thread, and that V8Engine carries messages to and from JS. Wrap and the
 * Counter behaviour are shared by these tests. The Godot collection makes every class that uses it
 * run on its own, so tests that touch Godot nodes never overlap.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Godot;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Metaverse.FakeUnity.JSScriptEngine;
using Xunit;
using Quaternion = RalraDor.Metaverse.FakeUnity.Quaternion;
using Vector3 = RalraDor.Metaverse.FakeUnity.Vector3;

namespace RalraDor.Tests
{
    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other test
    /// collection, not only alongside its own members.
    /// </summary>
    [CollectionDefinition("Godot", DisableParallelization = true)]
    public class GodotCollection
    {
    }

    [Collection("Godot")]
    public class FakeUnityTests
    {
        /// <summary>
        /// Counts each reactor callback. IsStartedAndAwoken is the flag a reactor reads to decide
        /// which behaviours still need their awake and start calls.
        /// </summary>
        private class Counter : MonoBehaviour, IEngineReactorBehaviour
        {
            public int Awakes, Starts, Updates, FixedUpdates;
            public bool IsStartedAndAwoken { get; set; }
            public void OnAwakeByReactor() => Awakes++;
            public void OnStartByReactor() => Starts++;
            public void OnUpdateByReactor() => Updates++;
            public void OnFixedUpdateByReactor() => FixedUpdates++;
            public void OnDestroyByReactor() { }
        }

        /// <summary>
        /// Lists the interface again and hides OnUpdateByReactor with new. Calls made through
        /// IEngineReactorBehaviour therefore reach the throwing method, while the other counters
        /// still run.
        /// </summary>
        private class Thrower : Counter, IEngineReactorBehaviour
        {
            public new void OnUpdateByReactor() => throw new System.InvalidOperationException("boom");
        }

        /// <summary>
        /// Marks the object as a reactor's root. Injected commands are ignored.
        /// </summary>
        private class Root : GameObject, IEngineReactorRootGameObject
        {
            public void InjectCommand(string command) { }
        }

        /// <summary>
        /// Builds the wrapper over a fresh Node3D named name. Setting transform.parent also
        /// reparents the Godot node, as the first test checks. The wrapper comes back typed as T,
        /// so a Root stays a Root.
        /// </summary>
        private static T Wrap<T>(T go, string name, GameObject parent = null) where T : GameObject
        {
            go.BuildFromGodotNode3D(go, new Node3D { Name = name });
            if (parent != null)
                go.transform.parent = parent.transform;
            return go;
        }

        /// <summary>
        /// The tolerance of 0.001 is absolute, because the float arguments widen to the
        /// double-tolerance overload.
        /// </summary>
        private static void Near(float expected, float actual) => Assert.Equal(expected, actual, 0.001);

        [Fact]
        public void ChildTransformFollowsItsParentAndTheEditorMappingRoundTrips()
        {
            GameObject parent = Wrap(new GameObject(), "Parent");
            GameObject child = Wrap(new GameObject(), "Child", parent);
            Assert.Same(parent.Node3D, child.Node3D.GetParent());
            child.transform.localPosition = new Vector3(1, 0, 2);
            child.transform.localScale = new Vector3(2, 2, 2);
            parent.transform.position = new Vector3(10, 0, 0);
            // The parent sits at (10, 0, 0) turned +90 degrees about y. The child is 1 right and 2
            // forward of it, at twice the parent's scale.
            parent.transform.rotation = Quaternion.Euler(0, 90, 0);

            // Unity turns (1, 0, 2) by 90 degrees about y into (2, 0, -1); Godot's z is Unity's -z.
            Godot.Vector3 global = child.Node3D.GlobalPosition;
            // (10, 0, 0) + (2, 0, -1) gives Unity (12, 0, -1), which the node holds as Godot (12,
            // 0, 1).
            Near(12, global.X); Near(0, global.Y); Near(1, global.Z);
            // Unity's +90 degrees about y reads as -π/2 on the node, because flipping z reverses
            // the sense of turns about y.
            Near(-Godot.Mathf.Pi / 2, child.Node3D.GlobalRotation.Y);
            Near(2, child.Node3D.GlobalTransform.Basis.Scale.X);
            Near(-1, child.transform.position.z);
            Near(90, child.transform.rotation.eulerAngles.y);
            // The parent has unit scale, so the child's lossy scale is just its own 2.
            Near(2, child.transform.lossyScale.z);

            // LiveEditorUI.UpdateObjectInfo writes the node's global values back, then shows the local ones.
            child.Node3D.Rotation = new Godot.Vector3(0.3f, -0.5f, 0.7f);
            // Snapshot of the node's transform, used to show that writing its own values back
            // through the wrapper moves nothing.
            Transform3D before = child.Node3D.GlobalTransform;
            child.transform.position = new Vector3(global.X, global.Y, global.Z * (-1));
            Godot.Vector3 rotation = child.Node3D.GlobalRotation;
            // EulerRotation takes the node's radians. Mirroring z reverses turns about x and y, so
            // those two are negated and z is kept.
            child.transform.rotation = Quaternion.EulerRotation(rotation.X * (-1), rotation.Y * (-1), rotation.Z);
            Assert.True(before.Origin.IsEqualApprox(child.Node3D.GlobalTransform.Origin));
            Assert.True(before.Basis.GetRotationQuaternion().IsEqualApprox(child.Node3D.GlobalTransform.Basis.GetRotationQuaternion()));
            Vector3 euler = child.transform.localRotation.eulerAngles;
            // Locally, x = -0.3 rad, about -17.19 degrees, which eulerAngles reports as about
            // 342.81. y = +0.5 rad, about 28.65 degrees, and z = 0.7 rad, about 40.11 degrees.
            Near(360 - Godot.Mathf.RadToDeg(0.3f), euler.x); Near(Godot.Mathf.RadToDeg(0.5f), euler.y); Near(Godot.Mathf.RadToDeg(0.7f), euler.z);
            // Writing the rotation back leaves the local position (1, 0, 2) as it was.
            Near(2, child.transform.localPosition.z);

            // ... and its form writes local values in Unity's convention, read back as written.
            child.transform.localRotation = Quaternion.Euler(10, 20, 30);
            euler = child.transform.localRotation.eulerAngles;
            Near(10, euler.x); Near(20, euler.y); Near(30, euler.z);
        }

        [Fact]
        public void FindWrapsPrefabNodesAndComponentsAreFoundInChildren()
        {
            // The armature and bone are plain Godot nodes with no wrapper, as in an imported
            // prefab.
            GameObject prefab = Wrap(new GameObject(), "Prefab");
            Node3D armature = new Node3D { Name = "Armature" };
            prefab.Node3D.AddChild(armature);
            armature.AddChild(new Node3D { Name = "Bone" });

            // A slash-separated path walks child nodes by name and wraps the one it finds.
            Transform bone = prefab.transform.Find("Armature/Bone");
            Assert.Equal("Bone", bone.gameObject.name);
            Assert.Same(armature, bone.parent.Node3D);
            // A second lookup returns the same Transform instance, so each node is wrapped only
            // once.
            Assert.Same(bone, prefab.transform.Find("Armature").Find("Bone"));
            Assert.Null(prefab.transform.Find("Armature/Missing"));

            Counter counter = bone.gameObject.AddComponent<Counter>();
            // GetComponent searches only the object itself, while the InChildren variants also
            // search descendants.
            Assert.Null(prefab.GetComponent<Counter>());
            Assert.Same(counter, prefab.GetComponentInChildren<Counter>());
            Assert.Equal(new List<IEngineReactorBehaviour> { counter }, prefab.GetComponentsInChildren<IEngineReactorBehaviour>());
        }

        [Fact]
        public void ReactorAwakesStartsAndUpdatesItsBehavioursUntilPausedOrStopped()
        {
            Root root = Wrap(new Root(), "Root");
            Counter counter = Wrap(new GameObject(), "Child", root).AddComponent<Counter>();
            root.AddComponent<Thrower>();
            ConcurrentQueue<string> logs = new ConcurrentQueue<string>();
            // Every line the reactor logs goes into logs, where the Thrower's exception is later
            // found.
            EngineReactor reactor = new EngineReactor(root, logs.Enqueue, false);
            Stopwatch clock = Stopwatch.StartNew();
            // The reactor runs on its own thread, so the test only sleeps and then reads the
            // counters.
            reactor.Start();
            Thread.Sleep(300);
            // A component added while the reactor runs is started on a later frame, as
            // later.Starts shows.
            Counter later = root.AddComponent<Counter>();
            Thread.Sleep(300);
            reactor.IsPaused = true;
            double seconds = clock.Elapsed.TotalSeconds;

            // Many frames have run, yet awake and start each happened once, which is what the
            // IsStartedAndAwoken flag is for.
            Assert.Equal(1, counter.Awakes);
            Assert.Equal(1, counter.Starts);
            Assert.Equal(1, later.Starts);
            Assert.InRange(counter.Updates, 10, 40);
            // Fixed updates follow a rate of 60 per second. For 0.6 s the range is 25.8 to 37.
            Assert.InRange(counter.FixedUpdates, seconds * 60 * 0.8 - 3, seconds * 60 + 1);
            // The Thrower's exception is logged with its method and message, and the counter on
            // the same root keeps updating.
            Assert.Contains(logs, log => log.Contains("Thrower.OnUpdateByReactor") && log.Contains("boom"));

            int updates = counter.Updates;
            Thread.Sleep(150);
            // A paused reactor skips updates.
            Assert.Equal(updates, counter.Updates);
            reactor.IsPaused = false;
            Thread.Sleep(150);
            Assert.True(counter.Updates > updates);
            reactor.Stop();
            updates = counter.Updates;
            Thread.Sleep(150);
            // After Stop, no further frames run.
            Assert.Equal(updates, counter.Updates);
        }

        [V8Fact]
        public void V8EngineAnswersPingsRaisesMessagesAndHoldsMessagesUntilReady()
        {
            // The engine's log output is discarded.
            V8Engine engine = new V8Engine(_ => { });
            List<WebScreenMessage> received = new List<WebScreenMessage>();
            engine.MessageReceived += (sender, e) => received.Add(e.Message);
            // The script echoes every message from the host back with category 'echo' and action
            // 'category/action'. It then sends a ping and a game message.
            engine.LoadScript(@"
                host.messageFromHost.connect(function (sender, e) {
                    var m = JSON.parse(e.Message);
                    host.messageToHost(JSON.stringify({ category: 'echo', action: m.category + '/' + m.action, parameters: m.parameters }));
                });
                host.messageToHost(JSON.stringify({ category: 'system-check', action: 'ping', parameters: ['to C#'] }));
                host.messageToHost(JSON.stringify({ category: 'game', action: 'hello', parameters: ['a', 'b'], id: '7' }));");

            // Only the game message is raised. The ping goes to the engine itself, which answers
            // it with a pong.
            WebScreenMessage hello = Assert.Single(received);
            Assert.Equal(("game", "hello", "7"), (hello.Category, hello.Action, hello.Id));
            Assert.Equal(new List<string> { "a", "b" }, hello.Parameters);
            engine.Update();
            // Before JS says it is ready, Update delivers nothing to JS, so no echo comes back.
            Assert.Single(received);

            engine.LoadScript("host.messageToHost(JSON.stringify({ category: 'ready' }));");
            engine.Update();
            // The ready message is not raised itself. It releases the two held messages, and their
            // echoes bring the count to 3.
            Assert.Equal(3, received.Count);
            // The held pong answering the JS ping is delivered first, then the engine's own ping
            // carrying 'to JS'.
            Assert.Equal(("echo", "system-check/pong", "from C#"), (received[1].Category, received[1].Action, received[1].Parameters[0]));
            Assert.Equal(("echo", "system-check/ping", "to JS"), (received[2].Category, received[2].Action, received[2].Parameters[0]));
        }
    }
}
