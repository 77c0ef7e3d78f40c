// Stand-in for TextMeshPro: texts are held, not drawn.
using UnityEngine;

namespace TMPro;

public class TextMeshProUGUI : Component
{
    public string text { get; set; }
}
