namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// The space in which a rotation is given.
    /// </summary>
    public enum Space
    {
        /// <summary>The world's axes.</summary>
        World = 0,
        /// <summary>The object's own axes.</summary>
        Self = 1
    }
}
