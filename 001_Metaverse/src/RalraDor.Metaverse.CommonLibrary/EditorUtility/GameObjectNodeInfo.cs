using System.Xml.Linq;

namespace RalraDor.Metaverse.CommonLibrary.EditorUtility
{
    /// <summary>
    /// The node of a game object in a Cyrilor scene XML file, as found by <see cref="CyrilorSceneXmlFile.GetGameObjectNodeInfo"/>.
    /// </summary>
    public class GameObjectNodeInfo
    {
        /// <summary>
        /// The object's element (null when no object has the path).
        /// </summary>
        internal XElement ObjectElement { get; private set; }

        /// <summary>
        /// Internal, so it is made only within this assembly, as
        /// CyrilorSceneXmlFile.GetGameObjectNodeInfo does, and it holds an element of that file's
        /// document.
        /// </summary>
        internal GameObjectNodeInfo(XElement objectElement)
        {
            ObjectElement = objectElement;
        }
    }
}
