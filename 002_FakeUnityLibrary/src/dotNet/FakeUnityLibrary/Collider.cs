namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// A collision shape of a game object.
    /// </summary>
    public class Collider : Component
    {
    }
}
