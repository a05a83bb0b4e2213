// Stand-in for Godot's SceneTree, MainLoop, SceneTreeTimer and Engine (GodotSharp): the main loop that a host runs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Godot
{
    /// <summary>
    /// Base of the main loop.
    /// </summary>
    public class MainLoop : GodotObject
    {
    }

    /// <summary>
    /// The scene tree and its main loop. A host builds one, adds its nodes under Root and calls Run (or RunFrame
    /// to step frames). Script callbacks that throw are printed to standard error and the loop goes on.
    /// </summary>
    public class SceneTree : MainLoop
    {
        private static SceneTree _current;

        private readonly ConcurrentQueue<Action> _posted = new ConcurrentQueue<Action>();
        private readonly List<SceneTreeTimer> _timers = new List<SceneTreeTimer>();
        private readonly List<Node> _deleteQueue = new List<Node>();
        private readonly LoopSynchronizationContext _synchronizationContext;
        private Thread _loopThread;
        private volatile bool _quitRequested;

        /// <summary>
        /// Builds a scene tree with its root window (named "root") and makes it the engine's main loop.
        /// The thread that builds it is the loop thread until Run or RunFrame is called from another one.
        /// </summary>
        public SceneTree()
        {
            _loopThread = Thread.CurrentThread;
            _synchronizationContext = new LoopSynchronizationContext(this);
            _current = this;
            Root = new Window();
            Root.Name = "root";
            Root.EnterAsRoot(this);
        }

        /// <summary>
        /// The tree built last: the engine's main loop.
        /// </summary>
        internal static SceneTree Current => _current;

        /// <summary>
        /// Stand-in only: the node tree is not thread-safe; other threads that touch the node tree take this lock,
        /// and RunFrame holds it for the whole frame.
        /// </summary>
        public static readonly object MainLoopLock = new object();

        /// <summary>
        /// The root window.
        /// </summary>
        public Window Root { get; }

        /// <summary>
        /// A one-shot timer that emits "timeout" once that much process time has passed.
        /// </summary>
        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            SceneTreeTimer timer = new SceneTreeTimer(timeSec);
            _timers.Add(timer);
            return timer;
        }

        /// <summary>
        /// Asks the main loop to stop at the end of the current frame (safe from any thread).
        /// </summary>
        public void Quit(int exitCode = 0)
        {
            _quitRequested = true;
        }

        /// <summary>
        /// Stand-in only: runs frames in real time at Engine.MaxFps (60 when 0) on the calling thread until Quit,
        /// with a synchronization context that brings await continuations back to this loop.
        /// </summary>
        public void Run()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(_synchronizationContext);
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                double lastFrame = 0;
                double nextFrame = 0;
                while (!_quitRequested)
                {
                    double now = clock.Elapsed.TotalSeconds;
                    RunFrame(now - lastFrame);
                    lastFrame = now;
                    int maxFps = Engine.MaxFps > 0 ? Engine.MaxFps : 60;
                    nextFrame = Math.Max(nextFrame + 1.0 / maxFps, now);
                    double wait = nextFrame - clock.Elapsed.TotalSeconds;
                    if (wait > 0)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(wait));
                    }
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Stand-in only: processes one frame synchronously on the calling thread, holding MainLoopLock: deferred calls
        /// and posted continuations, _Process of every processed node in tree order, timers, then the nodes queued for freeing.
        /// </summary>
        public void RunFrame(double delta)
        {
            _loopThread = Thread.CurrentThread;
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(_synchronizationContext);
            Monitor.Enter(MainLoopLock);
            try
            {
                FlushPosted();
                List<Node> processed = new List<Node>();
                Root.CollectProcessed(processed);
                foreach (Node node in processed)
                {
                    node.ProcessFrame(delta);
                }
                FlushPosted();
                ProcessTimers(delta);
                FlushPosted();
                FlushDeleteQueue();
            }
            finally
            {
                Monitor.Exit(MainLoopLock);
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Queues a node to be freed at the end of the frame.
        /// </summary>
        internal void QueueDelete(Node node)
        {
            _deleteQueue.Add(node);
        }

        /// <summary>
        /// Queues an action for the next frame of the current tree (safe from any thread).
        /// </summary>
        internal static void PostToCurrent(Action action)
        {
            if (_current == null)
            {
                GD.PrintError("Cannot defer a call: there is no scene tree.");
                return;
            }
            _current.Post(action);
        }

        /// <summary>
        /// Runs an action now when called on the loop thread of the current tree, else at its next frame.
        /// </summary>
        internal static void RunOnLoopThread(Action action)
        {
            SceneTree tree = _current;
            if (tree == null || Thread.CurrentThread == tree._loopThread)
            {
                GD.RunGuarded(action);
            }
            else
            {
                tree.Post(action);
            }
        }

        private void Post(Action action)
        {
            _posted.Enqueue(action);
        }

        private void FlushPosted()
        {
            int count = _posted.Count;
            for (int i = 0; i < count && _posted.TryDequeue(out Action action); i++)
            {
                GD.RunGuarded(action);
            }
        }

        private void ProcessTimers(double delta)
        {
            foreach (SceneTreeTimer timer in _timers.ToArray())
            {
                timer.TimeLeft -= delta;
                if (timer.TimeLeft <= 0)
                {
                    _timers.Remove(timer);
                    timer.EmitSignal(SceneTreeTimer.SignalName.Timeout);
                }
            }
        }

        private void FlushDeleteQueue()
        {
            Node[] nodes = _deleteQueue.ToArray();
            _deleteQueue.Clear();
            foreach (Node node in nodes)
            {
                if (IsInstanceValid(node))
                {
                    node.Free();
                }
            }
        }

        /// <summary>
        /// Brings posted work (await continuations) back to the main loop: it runs at the next frame.
        /// </summary>
        private sealed class LoopSynchronizationContext : SynchronizationContext
        {
            private readonly SceneTree _tree;

            public LoopSynchronizationContext(SceneTree tree)
            {
                _tree = tree;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                _tree.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == _tree._loopThread)
                {
                    d(state);
                    return;
                }
                using (ManualResetEventSlim done = new ManualResetEventSlim())
                {
                    _tree.Post(() =>
                    {
                        try
                        {
                            d(state);
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    /// <summary>
    /// A one-shot timer made by SceneTree.CreateTimer.
    /// </summary>
    public class SceneTreeTimer : RefCounted
    {
        internal SceneTreeTimer(double timeSec)
        {
            TimeLeft = timeSec;
        }

        /// <summary>
        /// Signals of SceneTreeTimer.
        /// </summary>
        public class SignalName
        {
            /// <summary>Emitted when the time has run out.</summary>
            public static readonly StringName Timeout = "timeout";
        }

        /// <summary>
        /// Seconds left before the timeout.
        /// </summary>
        public double TimeLeft { get; set; }
    }

    /// <summary>
    /// Engine-wide settings and information.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Frames per second the main loop aims at (0: no limit, 60 in the stand-in's Run).
        /// </summary>
        public static int MaxFps { get; set; }

        /// <summary>
        /// The main loop: the scene tree built last.
        /// </summary>
        public static MainLoop GetMainLoop()
        {
            return SceneTree.Current;
        }

        /// <summary>
        /// The engine's version: major, minor, patch, status, build and "string", the text of the version.
        /// </summary>
        public static Collections.Dictionary GetVersionInfo()
        {
            Collections.Dictionary info = new Collections.Dictionary();
            info["major"] = 4;
            info["minor"] = 4;
            info["patch"] = 1;
            info["status"] = "stable";
            info["build"] = "ralrador-stand-in";
            info["string"] = "4.4.1-stable (RalraDor Godot stand-in)";
            return info;
        }
    }
}
