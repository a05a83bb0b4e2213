namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// An RGBA color, components in 0..1.
    /// </summary>
    public struct Color
    {
        /// <summary>Red.</summary>
        public float r;
        /// <summary>Green.</summary>
        public float g;
        /// <summary>Blue.</summary>
        public float b;
        /// <summary>Alpha.</summary>
        public float a;

        /// <summary>
        /// A color from its components.
        /// </summary>
        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>(0, 1, 1, 1).</summary>
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        /// <summary>(1, 0, 1, 1).</summary>
        public static Color magenta => new Color(1f, 0f, 1f, 1f);
    }
}
