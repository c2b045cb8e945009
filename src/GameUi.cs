/*
 * Adds the mod's widgets to the menu by cloning existing ones. The Continue button is copied from
 * the menu button wired to OnStartGame. A hidden toggle template is copied from the open-server
 * toggle and later cloned under the password input. ContinueMenuUi and PasswordDialogUi are
 * attached to the host objects, so their setup runs again each time those objects are enabled and
 * reads the plugin's current state. Labels are chosen by the selected language.
 */
using System;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalveFen;

internal static class GameUi
{
    /// <summary>
    /// Scans each menu button's persistent onClick entries for one that targets OnStartGame; the
    /// outer break stops at the first match. If the menu root, that button, its RectTransform or
    /// its text is missing, Continue is disabled and nothing is created.
    /// </summary>
    internal static void AddContinueButton(FejdStartup menu, QuickJoin plugin)
    {
        Button[] buttons = plugin.MenuButtons(menu);
        Button source = null;
        if (buttons is not null)
            foreach (Button candidate in buttons)
            {
                for (int index = 0; index < candidate.onClick.GetPersistentEventCount(); index++)
                    if (candidate.onClick.GetPersistentMethodName(index) == nameof(FejdStartup.OnStartGame))
                    {
                        source = candidate;
                        break;
                    }
                if (source)
                    break;
            }
        if (!menu.m_mainMenu || !source || source.transform is not RectTransform rect || !source.GetComponentInChildren<TMP_Text>(true))
        {
            plugin.DisableContinue("the vanilla Start Game button was not found.");
            return;
        }

        // The clone starts hidden and takes the source's sibling index, which puts it just before
        // Start Game in layout order; Refresh decides later whether it is shown.
        Button button = UnityEngine.Object.Instantiate(source, rect.parent);
        button.gameObject.name = "TalverixContinue";
        button.gameObject.SetActive(false);
        button.transform.SetSiblingIndex(rect.GetSiblingIndex());
        // With no vertical layout group, nothing moves the clone, so it is shifted up by the
        // source's height plus 4 units to avoid overlapping it.
        if (!rect.parent.GetComponent<VerticalLayoutGroup>())
            ((RectTransform)button.transform).anchoredPosition = rect.anchoredPosition + new Vector2(0, rect.rect.height + 4);
        // Replacing the click event drops the listeners copied from the source, so clicking
        // Continue never also runs the normal start flow.
        button.onClick = new Button.ButtonClickedEvent();
        menu.m_mainMenu.AddComponent<ContinueMenuUi>().Bind(menu, plugin, button, source, buttons);
    }

    /// <summary>
    /// Returns null when the open-server toggle, its RectTransform or its text is missing. The size
    /// is read before cloning because the anchors are then collapsed to the centre, and sizeDelta
    /// must be set explicitly to keep the same rendered size.
    /// </summary>
    internal static Toggle MakeToggleTemplate(FejdStartup menu, Transform parent)
    {
        Toggle source = menu.m_openServerToggle;
        if (!source || source.transform is not RectTransform original || !source.GetComponentInChildren<TMP_Text>(true))
            return null;
        Vector2 size = original.rect.size;
        Toggle toggle = UnityEngine.Object.Instantiate(source, parent);
        toggle.gameObject.name = "TalverixPasswordToggleTemplate";
        toggle.gameObject.SetActive(false);
        // A fresh event, no group and the unchecked state detach the template from the original
        // toggle's listeners and from any toggle group it belonged to.
        toggle.onValueChanged = new Toggle.ToggleEvent();
        toggle.group = null;
        toggle.interactable = true;
        toggle.SetIsOnWithoutNotify(false);
        RectTransform rect = (RectTransform)toggle.transform;
        rect.anchorMax = rect.anchorMin = new Vector2(.5f, .5f);
        rect.sizeDelta = size;
        toggle.GetComponentInChildren<TMP_Text>(true).color = menu.m_toggleColor;
        return toggle;
    }

    /// <summary>
    /// Returns null when the dialog or its input field is missing, and the caller then disables
    /// password remembering. The enabled callback is evaluated each time the dialog is enabled, not
    /// once here.
    /// </summary>
    internal static Toggle AddPasswordToggle(RectTransform dialog, Toggle template, Func<bool> enabled)
    {
        if (!dialog)
            return null;
        GuiInputField input = dialog.GetComponentInChildren<GuiInputField>(true);
        if (!input || input.transform is not RectTransform rect)
            return null;
        Toggle toggle = UnityEngine.Object.Instantiate(template, dialog);
        toggle.gameObject.name = "TalverixRememberPassword";
        dialog.gameObject.AddComponent<PasswordDialogUi>().Bind(dialog, rect, toggle, enabled);
        return toggle;
    }

    /// <summary>
    /// Any language other than the two named falls back to English, as RememberText does.
    /// </summary>
    internal static string ContinueText()
    {
        return Localization.instance.GetSelectedLanguage() switch
        {
            "Ukrainian" => "Продовжити",
            "Russian" => "Продолжить",
            _ => "Continue"
        };
    }

    internal static string RememberText()
    {
        return Localization.instance.GetSelectedLanguage() switch
        {
            "Ukrainian" => "Запам'ятати пароль",
            "Russian" => "Запомнить пароль",
            _ => "Remember password"
        };
    }
}

/// <summary>
/// Sits on the main menu object and keeps two button arrays: the menu's own, and a copy with
/// Continue inserted at Start Game's index. One of them is swapped into the menu's button list
/// depending on whether the stored session can be resumed.
/// </summary>
internal sealed class ContinueMenuUi : MonoBehaviour
{
    private FejdStartup menu;
    private QuickJoin plugin;
    private Button resume;
    private Button start;
    private Button[] original;
    private Button[] withContinue;
    private Navigation originalNavigation;
    private TMP_Text label;

    internal void Bind(FejdStartup menu, QuickJoin plugin, Button resume, Button start, Button[] original)
    {
        this.menu = menu;
        this.plugin = plugin;
        this.resume = resume;
        this.start = start;
        this.original = original;
        originalNavigation = start.navigation;
        label = resume.GetComponentInChildren<TMP_Text>(true);
        // Example: with original [A, Start, B], index is 1 and withContinue becomes [A, Continue,
        // Start, B]. Start was found in this same array, so index is never -1 here.
        int index = Array.IndexOf(original, start);
        withContinue = new Button[original.Length + 1];
        Array.Copy(original, withContinue, index);
        withContinue[index] = resume;
        Array.Copy(original, index, withContinue, index + 1, original.Length - index);
        // If Resume finds that the session no longer resolves, the menu is refreshed so Continue
        // hides.
        resume.onClick.AddListener(() =>
        {
            if (!plugin.Resume(menu))
                Refresh();
        });
        // AddComponent already ran OnEnable while resume was still null, so the first refresh has
        // to happen here.
        if (isActiveAndEnabled)
            Refresh();
    }

    private void OnEnable()
    {
        // Subscribed only while enabled and removed in OnDisable, so a disabled menu gets no label
        // updates.
        Localization.OnLanguageChange += UpdateLabel;
        if (resume)
            Refresh();
    }

    private void OnDisable() => Localization.OnLanguageChange -= UpdateLabel;

    private void UpdateLabel()
    {
        if (label)
            label.text = GameUi.ContinueText();
    }

    /// <summary>
    /// Continue shows only when the stored session resolves to an existing character and a valid
    /// world or server. When it hides, a selection on Continue, in either the menu's own tracker or
    /// the event system, moves to Start so focus never stays on an inactive button.
    /// </summary>
    internal void Refresh()
    {
        UpdateLabel();
        bool show = QuickJoin.Resolve(plugin.ReadSession(), out _, out _, out _, out _);
        if (!show && plugin.SelectedMenuButton(menu) == resume)
            plugin.SelectedMenuButton(menu) = start;
        if (!show && EventSystem.current && EventSystem.current.currentSelectedGameObject == resume.gameObject)
            start.Select();
        resume.gameObject.SetActive(show);
        plugin.MenuButtons(menu) = show ? withContinue : original;
        // Navigation is rebuilt each call from the copy saved in Bind, so repeated refreshes never
        // stack links. Only explicit navigation is rewired: Continue takes Start's links but
        // points down to Start, and Start points up to Continue.
        Navigation navigation = originalNavigation;
        if (show && navigation.mode == Navigation.Mode.Explicit)
        {
            Navigation row = originalNavigation;
            row.selectOnDown = start;
            resume.navigation = row;
            navigation.selectOnUp = resume;
        }
        start.navigation = navigation;
    }
}

/// <summary>
/// Places the remember toggle every time the password dialog is enabled, so it follows the input
/// field wherever that field sits on each showing.
/// </summary>
internal sealed class PasswordDialogUi : MonoBehaviour
{
    private readonly Vector3[] corners = new Vector3[4];
    private RectTransform dialog;
    private RectTransform input;
    private Toggle checkbox;
    private Func<bool> showCheckbox;

    internal void Bind(RectTransform dialog, RectTransform input, Toggle checkbox, Func<bool> showCheckbox)
    {
        this.dialog = dialog;
        this.input = input;
        this.checkbox = checkbox;
        this.showCheckbox = showCheckbox;
        if (isActiveAndEnabled)
            OnEnable();
    }

    private void OnEnable()
    {
        if (!checkbox)
            return;
        // Visibility follows the current setting, and the box is reset to unchecked each time so a
        // previous choice never carries into the next prompt.
        checkbox.gameObject.SetActive(showCheckbox());
        if (!checkbox.gameObject.activeSelf)
            return;
        checkbox.SetIsOnWithoutNotify(false);
        checkbox.GetComponentInChildren<TMP_Text>(true).text = GameUi.RememberText();
        // Corners 0 and 3 are the input's bottom-left and bottom-right in world space. In dialog
        // space they give the width to span and the line to sit 6 units below. Subtracting the
        // dialog's rect centre turns that point into an offset from the centred anchors set on the
        // template.
        input.GetWorldCorners(corners);
        Vector3 left = dialog.InverseTransformPoint(corners[0]);
        Vector3 right = dialog.InverseTransformPoint(corners[3]);
        RectTransform rect = (RectTransform)checkbox.transform;
        rect.pivot = new Vector2(0, 1);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(rect.sizeDelta.x, right.x - left.x));
        rect.anchoredPosition = new Vector2(left.x, left.y - 6) - dialog.rect.center;
    }
}
