namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// Rendering quality settings.
    /// </summary>
    public static class QualitySettings
    {
        /// <summary>
        /// Vertical blanks to wait for between frames (kept as set: Godot's display does the syncing).
        /// </summary>
        public static int vSyncCount { get; set; }
    }
}
