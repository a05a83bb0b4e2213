namespace RalraDor.Metaverse.FakeUnity.EngineReactor
{
    /// <summary>
    /// A script the engine reactor runs: awoken and started once, then updated each frame and fixed-updated at 60 Hz.
    /// </summary>
    public interface IEngineReactorBehaviour
    {
        /// <summary>
        /// Set by the reactor once the script has been awoken and started.
        /// </summary>
        bool IsStartedAndAwoken { get; set; }

        /// <summary>
        /// Called once, after every new script of the frame has been awoken.
        /// </summary>
        void OnStartByReactor();

        /// <summary>
        /// Called once, first.
        /// </summary>
        void OnAwakeByReactor();

        /// <summary>
        /// Called each frame, Time.deltaTime being the seconds since the last frame.
        /// </summary>
        void OnUpdateByReactor();

        /// <summary>
        /// Called 60 times per second, Time.deltaTime being 1/60 s.
        /// </summary>
        void OnFixedUpdateByReactor();

        /// <summary>
        /// Called when the script's game object is destroyed.
        /// </summary>
        void OnDestroyByReactor();
    }
}
