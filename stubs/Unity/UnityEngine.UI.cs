// Stand-in for Unity UI (UnityEngine.UI): only the members that the client's scripts call.
namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
    }
}
