// Stand-in for Unity's UI image: it keeps the sprite and settings it is given.
namespace UnityEngine.UI;

public class Image : Behaviour
{
    public Sprite sprite { get; set; }
    public bool preserveAspect { get; set; }
    public bool raycastTarget { get; set; }
    public RectTransform rectTransform => (RectTransform)transform;
}
