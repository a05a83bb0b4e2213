namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// Frame timing as the engine reactor sets it; scripts read it through their Time member.
    /// </summary>
    public class Time
    {
        private static volatile float _deltaTime;

        internal Time()
        {
        }

        /// <summary>
        /// Seconds since the last frame (the fixed step, 1/60 s, inside a fixed update).
        /// </summary>
        public float deltaTime => _deltaTime;

        /// <summary>
        /// Sets the seconds since the last frame.
        /// </summary>
        internal static void SetDeltaTime(float deltaTime)
        {
            _deltaTime = deltaTime;
        }
    }
}
