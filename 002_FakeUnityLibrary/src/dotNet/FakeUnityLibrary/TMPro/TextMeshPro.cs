/*
 * Holds a text string on a MonoBehaviour subclass; text stays null until assigned.
 */
namespace RalraDor.Metaverse.FakeUnity.TMPro
{
    public class TextMeshPro : MonoBehaviour
    {
        public string text { get; set; }

        public TextMeshPro()
        {
        }
    }
}
