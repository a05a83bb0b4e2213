namespace RalraDor.Metaverse.FakeUnity.Extensions
{
    /// <summary>
    /// Conversions of FakeUnity vectors to other libraries' vectors (the physics bridge adds its own here).
    /// </summary>
    public static class VectorExtensions
    {
    }
}
