/*
 * Stand-in for the game's main menu: its buttons, character and world choice, hosting a world,
 * joining a server, the connection-failed dialog and the EULA window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GUIFramework;
using UnityEngine;
using UnityEngine.UI;

public sealed class FejdStartup : MonoBehaviour
{
    public GameObject m_mainMenu;
    public GameObject m_characterSelectScreen;
    public GameObject m_connectionFailedPanel;
    public Toggle m_openServerToggle;
    public Toggle m_publicServerToggle;
    public GuiInputField m_serverPassword;
    public Color m_toggleColor;
    public EulaWindow m_eulaWindow;
    internal Button[] m_menuButtons;
    private Button m_menuSelectedButton;
    private List<PlayerProfile> m_profiles;
    private int m_profileIndex;
    private World m_world;
    private ServerJoinData joinData;

    public static FejdStartup instance { get; private set; }
    /// <summary>
    /// A password given through the menu's join dialog; null when none was.
    /// </summary>
    public static string ServerPassword { get; set; }

    private void Awake() => instance = this;

    private void Start()
    {
        m_connectionFailedPanel.SetActive(ZNet.GetConnectionStatus() is ZNet.ConnectionStatus.ErrorConnectFailed or ZNet.ConnectionStatus.ErrorPassword);
        m_menuSelectedButton = m_menuButtons[0];
        m_menuSelectedButton.Select();
    }

    public void OnStartGame()
    {
        m_mainMenu.SetActive(false);
        m_characterSelectScreen.SetActive(true);
        m_profiles = SaveSystem.GetAllPlayerProfiles();
    }

    /// <summary>
    /// The player picks a character on the selection screen.
    /// </summary>
    public void ChooseCharacter(string name)
    {
        m_profileIndex = m_profiles.FindIndex(profile => profile.GetFilename() == name);
        if (m_profileIndex < 0)
            throw new ArgumentException($"no character {name}");
        Game.SetProfile(name, m_profiles[m_profileIndex].m_fileSource);
    }

    /// <summary>
    /// The player picks a world on the selection screen.
    /// </summary>
    public void ChooseWorld(string name) =>
        m_world = SaveSystem.GetWorldList().Find(world => world.m_name == name) ?? throw new ArgumentException($"no world {name}");

    public void OnWorldStart()
    {
        ZNet.SetServer(m_world, m_openServerToggle.isOn, m_publicServerToggle.isOn, m_serverPassword.text, ServerJoinData.None);
        LoadMainScene();
    }

    public void SetServerToJoin(ServerJoinData data) => joinData = data;
    public ServerJoinData GetServerToJoin() => joinData;

    public void JoinServer()
    {
        ZNet.SetServer(null, false, false, "", joinData);
        LoadMainScene();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadMainScene() => Scenes.Load("main");

    public void OnConnectionFailedOk() => m_connectionFailedPanel.SetActive(false);
}

public sealed class EulaWindow : MonoBehaviour
{
    private Action<bool> done;

    public void Open(Action<bool> done)
    {
        this.done = done;
        gameObject.SetActive(true);
    }

    /// <summary>
    /// The player accepts or declines.
    /// </summary>
    public void Answer(bool accepted)
    {
        gameObject.SetActive(false);
        if (accepted)
            PlatformPrefs.SetBool("EulaAccepted", true);
        done(accepted);
    }
}
