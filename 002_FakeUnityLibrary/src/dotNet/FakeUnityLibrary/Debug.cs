using RalraDor.Network.CommonLibrary;

namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// Unity's log, written to the project's Logger.
    /// </summary>
    public static class Debug
    {
        /// <summary>
        /// Logs a message (Info).
        /// </summary>
        public static void Log(string message)
        {
            Logger.Info("{0}", message);
        }

        /// <summary>
        /// Logs a warning.
        /// </summary>
        public static void LogWarning(string message)
        {
            Logger.Warning("{0}", message);
        }

        /// <summary>
        /// Logs an error.
        /// </summary>
        public static void LogError(string message)
        {
            Logger.Error("{0}", message);
        }
    }
}
