namespace RalraDor.Metaverse.FakeUnity.EntityComponent3D
{
    /// <summary>
    /// Draws the mesh of a game object whose node is a Godot MeshInstance3D, with a standard material of its own.
    /// </summary>
    public class MeshRenderer : Component
    {
        private global::Godot.StandardMaterial3D _material;

        /// <summary>
        /// The renderer's material, set as the node's material override when the node is a MeshInstance3D.
        /// </summary>
        internal global::Godot.StandardMaterial3D Material
        {
            get
            {
                if (_material == null)
                {
                    _material = new global::Godot.StandardMaterial3D();
                    if (gameObject.Node3D is global::Godot.MeshInstance3D meshInstance)
                    {
                        meshInstance.MaterialOverride = _material;
                    }
                }
                return _material;
            }
        }
    }
}
