namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// A 2D vector.
    /// </summary>
    public struct Vector2
    {
        /// <summary>The X component.</summary>
        public float x;
        /// <summary>The Y component.</summary>
        public float y;

        /// <summary>
        /// A vector from its components.
        /// </summary>
        public Vector2(float x, float y)
        {
            // A struct: each assignment copies it, so changing a copy's x or y leaves the original
            // unchanged.
            this.x = x;
            this.y = y;
        }

        /// <summary>(0, 0).</summary>
        public static Vector2 zero => new Vector2(0f, 0f);
    }
}
