/*
 * Stand-in for TextMeshPro's text label and input field; text is kept, not drawn.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro;

public class TMP_Text : MonoBehaviour
{
    public string text;
    public Color color;
}

public class TMP_InputField : Selectable
{
    public string text = "";
    public SubmitEvent onSubmit = new();

    public class SubmitEvent : UnityEvent<string>
    {
    }
}
