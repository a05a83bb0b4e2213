/*
 * Holds a text string and an enabled flag, which starts false until set.
 */
namespace RalraDor.Metaverse.FakeUnity.TMPro
{
    public class TMP_Text
    {
        public bool enabled { get; set; } = false;
        public string text { get; set; }

        public TMP_Text()
        {
        }
    }
}
