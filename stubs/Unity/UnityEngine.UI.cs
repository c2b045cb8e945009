/*
 * Stand-in for Unity's UI widgets: selection, navigation links, buttons and toggles.
 */
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI;

/// <summary>
/// In this stub, ToggleGroup is never consulted, so toggles sharing a group do not switch each
/// other off as they do in Unity.
/// </summary>
public class Selectable : MonoBehaviour
{
    public Navigation navigation;
    public bool interactable = true;

    public void Select()
    {
        if (EventSystem.current)
            EventSystem.current.currentSelectedGameObject = gameObject;
    }
}

public struct Navigation
{
    public Mode mode;
    public Selectable selectOnUp;
    public Selectable selectOnDown;

    public enum Mode { Automatic, Explicit }
}

public class Button : Selectable
{
    public ButtonClickedEvent onClick { get; set; } = new();

    public class ButtonClickedEvent : UnityEvent
    {
    }
}

public class Toggle : Selectable
{
    private bool on;

    public ToggleEvent onValueChanged { get; set; } = new();
    public ToggleGroup group { get; set; }

    public bool isOn
    {
        get => on;
        // This stub fires onValueChanged even when the value is unchanged, unlike Unity, which
        // notifies only on a change.
        set
        {
            on = value;
            onValueChanged.Invoke(value);
        }
    }

    public void SetIsOnWithoutNotify(bool value) => on = value;

    public class ToggleEvent : UnityEvent<bool>
    {
    }
}

public class ToggleGroup : MonoBehaviour
{
}

public class VerticalLayoutGroup : MonoBehaviour
{
}
