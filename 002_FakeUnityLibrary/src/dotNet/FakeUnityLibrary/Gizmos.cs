namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// Debug drawing for Unity's scene view. There is no scene view in a running program, so, as in a Unity player,
    /// nothing is drawn.
    /// </summary>
    public static class Gizmos
    {
        /// <summary>
        /// The color of the next lines.
        /// </summary>
        public static Color color { get; set; }

        /// <summary>
        /// A line in the scene view (none in a running program).
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }
    }
}
