/*
 * MonoBehaviour that only stores an OnClickScript string; nothing here reads or runs it.
 */
using RalraDor.Metaverse.FakeUnity;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class PointerInteractableObjectData : MonoBehaviour
    {
        public string OnClickScript { get; set; }
        public PointerInteractableObjectData()
        {
            
        }
    }
}
