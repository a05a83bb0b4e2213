namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// Holds the mesh of a game object.
    /// </summary>
    public class MeshFilter : Component
    {
        /// <summary>
        /// The mesh.
        /// </summary>
        public Mesh sharedMesh { get; set; }
    }
}
