// Stand-in for Unity's uGUI event system, written for this plug-in; not Unity's code.
// The stand-in host shows no uGUI, so EventSystem.current stays absent.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class BaseRaycaster : MonoBehaviour { }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> results) => results.Clear();
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
        public void Reset() => position = Vector2.zero;
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : EventSystems.BaseRaycaster { }
}
