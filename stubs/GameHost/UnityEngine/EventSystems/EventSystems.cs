// Stand-in for UnityEngine.EventSystems: the event system holds the selected object and the object under the pointer, which the start program or a test sets.
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem _current;
        public EventSystem() { if (current == null) current = this; }
        // A destroyed event system is no longer current.
        public static EventSystem current { get => _current != null ? _current : null; set => _current = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        public GameObject pointerOverGameObject { get; set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        public bool IsPointerOverGameObject() => pointerOverGameObject != null && pointerOverGameObject.activeInHierarchy;
    }
}
