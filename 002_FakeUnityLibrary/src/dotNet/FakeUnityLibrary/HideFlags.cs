namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// How a game object shows in Unity's editor.
    /// </summary>
    public enum HideFlags
    {
        /// <summary>Shown normally.</summary>
        None = 0
    }
}
