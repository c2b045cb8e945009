/*
 * Stand-in for the engine's scene loading and the game's two scenes. A load asked for during a frame
 * happens when the frame ends (Update): the current scene's objects are destroyed and the next
 * scene's are built, with their fields set before their Awake and Start run.
 */
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Scenes
{
    private static readonly System.Collections.Generic.List<GameObject> roots = new();
    private static string next;

    /// <summary>
    /// The method that the start scene's Start Game button calls; another game version may name
    /// another.
    /// </summary>
    public static string StartGameMethod = nameof(FejdStartup.OnStartGame);

    public static void Load(string name) => next = name;

    public static void Update()
    {
        // The loop runs a load requested while a scene is being built within the same Update call,
        // as when Connect finds no server and asks for the start scene. The engine completes a
        // scene load on a later frame instead.
        while (next is not null)
        {
            string name = next;
            next = null;
            foreach (GameObject root in roots)
                Object.Destroy(root);
            roots.Clear();
            if (name == "start")
                BuildStart();
            else
                BuildMain();
        }
    }

    private static void BuildStart()
    {
        Root("EventSystem").AddComponent<EventSystem>();
        GameObject root = Root("Menu");
        root.SetActive(false);
        FejdStartup menu = root.AddComponent<FejdStartup>();
        menu.m_mainMenu = Ui<RectTransform>(root.transform, "MainMenu", null, 0, 0, 400, 400).gameObject;
        string[] labels = { "Start Game", "Settings", "Exit" };
        Button[] buttons = new Button[labels.Length];
        for (int index = 0; index < labels.Length; index++)
            buttons[index] = Ui<Button>(menu.m_mainMenu.transform, labels[index], labels[index], 0, 100 - 50 * index, 200, 40);
        buttons[0].onClick.AddPersistentListener(menu, StartGameMethod);
        for (int index = 0; index < buttons.Length; index++)
            buttons[index].navigation = new()
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = index > 0 ? buttons[index - 1] : null,
                selectOnDown = index + 1 < buttons.Length ? buttons[index + 1] : null
            };
        menu.m_menuButtons = buttons;
        Transform select = Ui<RectTransform>(root.transform, "CharacterSelect", null, 0, 0, 400, 400);
        menu.m_characterSelectScreen = select.gameObject;
        select.gameObject.SetActive(false);
        menu.m_openServerToggle = Ui<Toggle>(select, "OpenServer", "Community server", 0, 0, 200, 30);
        menu.m_publicServerToggle = Ui<Toggle>(select, "PublicServer", "Public server", 0, -40, 200, 30);
        menu.m_serverPassword = Ui<GuiInputField>(select, "Password", null, 0, -80, 200, 30);
        menu.m_toggleColor = new(1, .8f, .4f);
        menu.m_connectionFailedPanel = Ui<RectTransform>(root.transform, "ConnectionFailed", "Connection failed", 0, 0, 300, 100).gameObject;
        menu.m_eulaWindow = Ui<EulaWindow>(root.transform, "Eula", "End user licence agreement", 0, 0, 400, 300);
        menu.m_eulaWindow.gameObject.SetActive(false);
        root.SetActive(true);
    }

    private static void BuildMain()
    {
        GameObject root = Root("ZNet");
        root.SetActive(false);
        ZNet network = root.AddComponent<ZNet>();
        network.m_connectingDialog = Ui<RectTransform>(root.transform, "Connecting", "Connecting", 0, 0, 300, 100);
        network.m_connectingDialog.gameObject.SetActive(false);
        network.m_passwordDialog = Ui<RectTransform>(root.transform, "PasswordDialog", "Password", 0, 0, 400, 200);
        network.m_passwordDialog.gameObject.SetActive(false);
        Ui<GuiInputField>(network.m_passwordDialog, "Input", null, 0, 10, 300, 40);
        root.SetActive(true);
        Root("Game").AddComponent<Game>();
        network.Connect();
    }

    private static GameObject Root(string name)
    {
        GameObject root = new(name, typeof(RectTransform));
        roots.Add(root);
        return root;
    }

    /// <summary>
    /// A UI object with component T under parent, and a text child when label is given.
    /// </summary>
    private static T Ui<T>(Transform parent, string name, string label, float x, float y, float width, float height) where T : Component, new()
    {
        GameObject gameObject = new(name, typeof(RectTransform));
        gameObject.transform.SetParent(parent);
        RectTransform rect = (RectTransform)gameObject.transform;
        rect.anchoredPosition = new(x, y);
        rect.sizeDelta = new(width, height);
        if (label is not null)
            Ui<TMP_Text>(rect, "Label", null, 0, 0, width, height).text = label;
        return gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
    }
}
