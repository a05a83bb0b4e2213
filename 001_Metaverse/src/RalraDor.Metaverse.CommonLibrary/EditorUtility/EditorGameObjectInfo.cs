using RalraDor.Metaverse.FakeUnity;

namespace RalraDor.Metaverse.CommonLibrary.EditorUtility
{
    /// <summary>
    /// What a scene object was built from, for the editor's tree: a template, an imported OBJ file or a prefab
    /// (all empty for a group).
    /// </summary>
    public class EditorGameObjectInfo : MonoBehaviour
    {
        /// <summary>
        /// The id of the template the object is built from (its from_template attribute), or null.
        /// </summary>
        public string FromTemplate { get; set; }

        /// <summary>
        /// The OBJ file imported into the object (its import_source attribute), or null.
        /// </summary>
        public string ImportSource { get; internal set; }

        /// <summary>
        /// The prefab the object is an instance of (its prefab attribute), or null.
        /// </summary>
        public string PrefabName { get; internal set; }
    }
}
