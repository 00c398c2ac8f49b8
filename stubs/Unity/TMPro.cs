// Stand-in for TextMeshPro (TMPro): only the members that the client's scripts call.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public string text = "";
    }

    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
    }
}
