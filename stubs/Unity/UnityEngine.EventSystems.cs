/*
 * Stand-in for Unity's event system, which keeps the selected UI object.
 */
namespace UnityEngine.EventSystems;

public class EventSystem : MonoBehaviour
{
    public static EventSystem current { get; private set; }

    public GameObject currentSelectedGameObject { get; internal set; }

    private void OnEnable() => current = this;
}
