// Stand-in for TextMeshPro as the game ships it: a text label.
using UnityEngine;

namespace Il2CppTMPro
{
    public class TextMeshProUGUI : Behaviour
    {
        public string text { get; set; }
    }
}
