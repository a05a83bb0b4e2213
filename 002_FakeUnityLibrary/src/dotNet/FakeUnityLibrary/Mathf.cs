namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// Float math helpers.
    /// </summary>
    public static class Mathf
    {
        /// <summary>
        /// Linear interpolation from a to b, with t clamped to 0..1.
        /// </summary>
        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        /// <summary>
        /// The value clamped to 0..1.
        /// </summary>
        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }
}
