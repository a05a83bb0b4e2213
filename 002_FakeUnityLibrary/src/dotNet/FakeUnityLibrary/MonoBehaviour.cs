namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// Base of the project's scripts. The engine reactor runs those that implement IEngineReactorBehaviour,
    /// while they are enabled and their game object is active.
    /// </summary>
    public class MonoBehaviour : Component
    {
        private static readonly Time _time = new Time();

        /// <summary>
        /// A script, enabled.
        /// </summary>
        public MonoBehaviour()
        {
        }

        /// <summary>
        /// Whether the script is run.
        /// </summary>
        public bool enabled { get; set; } = true;

        /// <summary>
        /// The frame timing (Time.deltaTime).
        /// </summary>
        public Time Time => _time;
    }
}
