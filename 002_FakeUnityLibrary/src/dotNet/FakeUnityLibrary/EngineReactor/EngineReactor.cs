using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace RalraDor.Metaverse.FakeUnity.EngineReactor
{
    /// <summary>
    /// Runs the scripts (IEngineReactorBehaviour) under a root game object on a loop of its own, on a background
    /// thread, at Application.targetFrameRate (60 when unset). Each frame it awakes then starts the new scripts once,
    /// fixed-updates them at 60 Hz and updates them; it skips disabled scripts and inactive game objects, and logs a
    /// script's exception through the log action and goes on. Each frame holds the Godot main loop's lock, so
    /// frames and Godot frames never overlap.
    /// </summary>
    public class EngineReactor
    {
        private const double FixedStep = 1.0 / 60.0;
        private const double MaxFrameDelta = 1.0 / 3.0;

        private readonly IEngineReactorRootGameObject _root;
        private readonly Action<string> _logAction;
        private volatile bool _isPaused;
        private volatile bool _isStopped;
        private double _fixedTimeToRun;

        /// <summary>
        /// A reactor for the scripts under root, logging through logAction; isPaused is its first pause state.
        /// </summary>
        public EngineReactor(IEngineReactorRootGameObject root, Action<string> logAction, bool isPaused)
        {
            _root = root;
            _logAction = logAction;
            _isPaused = isPaused;
        }

        /// <summary>
        /// Logs a warning when a frame takes longer than its share of time.
        /// </summary>
        public bool ShowTimingWarning { get; set; }

        /// <summary>
        /// Logs how long each frame took.
        /// </summary>
        public bool ShowTimingDebug { get; set; }

        /// <summary>
        /// Stops the reactor one second after its start.
        /// </summary>
        public bool KillAfter1Seconds { get; set; }

        /// <summary>
        /// Runs the frames that are late back to back instead of skipping them.
        /// </summary>
        public bool DisableSkipFrame { get; set; }

        /// <summary>
        /// While true, no script is called (once set, no frame is running).
        /// </summary>
        public bool IsPaused
        {
            get => _isPaused;
            set
            {
                lock (global::Godot.SceneTree.MainLoopLock)
                {
                    _isPaused = value;
                }
            }
        }

        /// <summary>
        /// Starts the loop on a background thread.
        /// </summary>
        public void Start()
        {
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "EngineReactor";
            thread.Start();
        }

        /// <summary>
        /// Stops the loop: once this returns, no script is called any more.
        /// </summary>
        public void Stop()
        {
            lock (global::Godot.SceneTree.MainLoopLock)
            {
                _isStopped = true;
            }
        }

        private void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            double lastFrame = 0;
            double nextFrame = 0;
            while (!_isStopped)
            {
                if (KillAfter1Seconds && clock.Elapsed.TotalSeconds >= 1.0)
                {
                    _logAction("EngineReactor: stopped one second after its start (KillAfter1Seconds)");
                    Stop();
                    break;
                }
                double now = clock.Elapsed.TotalSeconds;
                double delta = Math.Min(now - lastFrame, MaxFrameDelta);
                lastFrame = now;
                lock (global::Godot.SceneTree.MainLoopLock)
                {
                    if (_isStopped)
                    {
                        break;
                    }
                    if (!_isPaused)
                    {
                        RunFrame(delta);
                    }
                }

                int frameRate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double period = 1.0 / frameRate;
                double frameTime = clock.Elapsed.TotalSeconds - now;
                if (ShowTimingDebug)
                {
                    _logAction(string.Format("EngineReactor: frame took {0:F2} ms", frameTime * 1000));
                }
                if (ShowTimingWarning && frameTime > period)
                {
                    _logAction(string.Format("EngineReactor: frame took {0:F2} ms, more than the {1:F2} ms of a frame", frameTime * 1000, period * 1000));
                }
                nextFrame += period;
                if (!DisableSkipFrame && nextFrame < clock.Elapsed.TotalSeconds)
                {
                    nextFrame = clock.Elapsed.TotalSeconds;
                }
                double wait = nextFrame - clock.Elapsed.TotalSeconds;
                if (wait > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
            }
        }

        private void RunFrame(double delta)
        {
            List<IEngineReactorBehaviour> behaviours = _root.GetComponentsInChildren<IEngineReactorBehaviour>();
            behaviours.RemoveAll(behaviour => behaviour is MonoBehaviour script && (!script.enabled || !script.gameObject.IsActiveInHierarchy()));

            List<IEngineReactorBehaviour> newBehaviours = behaviours.FindAll(behaviour => !behaviour.IsStartedAndAwoken);
            foreach (IEngineReactorBehaviour behaviour in newBehaviours)
            {
                Call(behaviour, behaviour.OnAwakeByReactor, "OnAwakeByReactor");
            }
            foreach (IEngineReactorBehaviour behaviour in newBehaviours)
            {
                Call(behaviour, behaviour.OnStartByReactor, "OnStartByReactor");
                behaviour.IsStartedAndAwoken = true;
            }

            _fixedTimeToRun += delta;
            Time.SetDeltaTime((float)FixedStep);
            while (_fixedTimeToRun >= FixedStep)
            {
                _fixedTimeToRun -= FixedStep;
                foreach (IEngineReactorBehaviour behaviour in behaviours)
                {
                    Call(behaviour, behaviour.OnFixedUpdateByReactor, "OnFixedUpdateByReactor");
                }
            }

            Time.SetDeltaTime((float)delta);
            foreach (IEngineReactorBehaviour behaviour in behaviours)
            {
                Call(behaviour, behaviour.OnUpdateByReactor, "OnUpdateByReactor");
            }
        }

        private void Call(IEngineReactorBehaviour behaviour, Action method, string methodName)
        {
            if (_isStopped || _isPaused)
            {
                return;
            }
            try
            {
                method();
            }
            catch (Exception e)
            {
                _logAction(string.Format("EngineReactor: {0}.{1} threw {2}: {3}\n{4}", behaviour.GetType().Name, methodName, e.GetType().Name, e.Message, e.StackTrace));
            }
        }
    }
}
