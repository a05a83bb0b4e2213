namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// The running program.
    /// </summary>
    public static class Application
    {
        /// <summary>
        /// True while the program runs (there is no edit mode here).
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>
        /// Frames per second the engine reactor aims at (60 when not set, or set to 0 or less).
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
    }
}
