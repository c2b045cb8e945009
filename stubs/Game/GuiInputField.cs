/*
 * Stand-in for the game's input field widget.
 */
using TMPro;

namespace GUIFramework;

public class GuiInputField : TMP_InputField
{
}
