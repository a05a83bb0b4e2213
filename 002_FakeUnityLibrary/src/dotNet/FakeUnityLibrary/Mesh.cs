namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// A triangle mesh, in Unity's convention.
    /// </summary>
    public class Mesh
    {
        private Vector3[] _vertices = new Vector3[0];
        private int[] _triangles = new int[0];
        private global::Godot.Vector3[] _triangleFaces;

        /// <summary>
        /// The vertex positions.
        /// </summary>
        public Vector3[] vertices
        {
            get => _vertices;
            set
            {
                _vertices = value;
                _triangleFaces = null;
            }
        }

        /// <summary>
        /// Three vertex indices per triangle.
        /// </summary>
        public int[] triangles
        {
            get => _triangles;
            set
            {
                _triangles = value;
                _triangleFaces = null;
            }
        }

        /// <summary>
        /// Three points per triangle in the node's local Godot space (z mirrored), for ray tests.
        /// </summary>
        public global::Godot.Vector3[] triangleFaces
        {
            get
            {
                if (_triangleFaces == null)
                {
                    global::Godot.Vector3[] faces = new global::Godot.Vector3[_triangles.Length];
                    for (int i = 0; i < _triangles.Length; i++)
                    {
                        faces[i] = _vertices[_triangles[i]].ToGodot();
                    }
                    _triangleFaces = faces;
                }
                return _triangleFaces;
            }
        }
    }
}
