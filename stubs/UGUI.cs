// Stand-in for Unity's UI package: nothing is drawn.
using UnityEngine.Events;

namespace UnityEngine.UI;

public class RawImage : Component
{
    public Texture2D texture { get; set; }
    public Rect uvRect { get; set; }
}

public class Button : Component
{
    public UnityEvent onClick { get; } = new();
}
