namespace RalraDor.Metaverse.FakeUnity.EntityComponent3D
{
    /// <summary>
    /// Draws the mesh of a game object whose node is a Godot MeshInstance3D, with a standard material of its own.
    /// </summary>
    public class MeshRenderer : Component
    {
        private global::Godot.StandardMaterial3D _material;

        /// <summary>
        /// The renderer's material, set as the node's material override when the node is a MeshInstance3D (a standard
        /// material already set there, such as the OBJ loader's unshaded one, is taken as it is).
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
                        _material = meshInstance.MaterialOverride as global::Godot.StandardMaterial3D ?? _material;
                        meshInstance.MaterialOverride = _material;
                    }
                }
                return _material;
            }
        }
    }
}
