/*
 * Component carrying a single flag that says whether the object is hidden on load.
 */
using RalraDor.Metaverse.FakeUnity;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class PostLoadObjectSettings : MonoBehaviour
    {
        public bool HideOnLoad { get;  set; }
    }
}
