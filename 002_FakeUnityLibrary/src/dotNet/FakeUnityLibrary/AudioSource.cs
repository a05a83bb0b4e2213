using RalraDor.Network.CommonLibrary;

namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// A sound source. There is no sound device here: playing and stopping are logged.
    /// </summary>
    public class AudioSource : Component
    {
        /// <summary>
        /// Plays the source's sound (logged).
        /// </summary>
        public void Play()
        {
            Logger.Info("AudioSource '{0}' would play its sound (no sound device)", name);
        }

        /// <summary>
        /// Stops the source's sound (logged).
        /// </summary>
        public void Stop()
        {
            Logger.Info("AudioSource '{0}' would stop its sound (no sound device)", name);
        }
    }
}
