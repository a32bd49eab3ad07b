/*
 * Stand-in for UnityEngine.UI. The mod imports the namespace but draws no UI of its own, so it
 * holds one plain image component that keeps its sprite and colour; nothing renders.
 */
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
