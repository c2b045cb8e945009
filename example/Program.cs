/*
 * Plays the mod loader's part and the player's: loads the plugin into a game folder the way the
 * loader does, loads the start scene, then runs one command a line from standard input and prints
 * what the player sees after each.
 */
using System;
using System.Linq;
using BepInEx;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalveFen;

public static class Program
{
    /// <summary>
    /// Printed whenever Perform returns false, which happens for an unknown or empty command or for
    /// a known one given the wrong number of words.
    /// </summary>
    private const string Usage = "commands: character NAME ID | world NAME ID | delete NAME | server ADDRESS [PASSWORD] | click LABEL | " +
        "start CHARACTER WORLD | join CHARACTER ADDRESS | tick | password [TEXT] | eula accept|decline | language NAME | quit";

    /// <summary>
    /// The first argument names the game folder and defaults to the current directory. Commands are
    /// then read until standard input ends, when ReadLine returns null.
    /// </summary>
    public static void Main(string[] args)
    {
        Load(args.Length > 0 ? args[0] : ".");
        string line;
        while ((line = Console.ReadLine()) is not null)
            Run(line);
    }

    /// <summary>
    /// The game folder keeps the cfg and the plugin's files under BepInEx/config.
    /// </summary>
    internal static QuickJoin Load(string folder)
    {
        // The plugin base builds its config file path from Paths.ConfigPath when the component is
        // created, so this must be set before AddComponent. With folder "game", the cfg lands
        // under game/BepInEx/config.
        Paths.ConfigPath = System.IO.Path.Combine(folder, "BepInEx", "config");
        QuickJoin plugin = new GameObject("BepInEx_Manager").AddComponent<QuickJoin>();
        // Scenes.Load only records the request; the Update call that follows builds the start
        // scene, so Show already finds the menu.
        Scenes.Load("start");
        Scenes.Update();
        Show();
        return plugin;
    }

    internal static void Run(string line)
    {
        Console.WriteLine($"> {line}");
        // With a limit of three, the last element keeps the remainder of the line. "server
        // box:2456 two words" gives words[2] = "two words", so a password may contain spaces.
        string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        string command = words.FirstOrDefault();
        // rest is everything after the command, trimmed: "click Start Game" gives "Start Game". A
        // blank line gives a null command and an empty rest, which falls to the default case and
        // prints Usage.
        string rest = line.Trim().Substring(command?.Length ?? 0).Trim();
        // Bad numbers, a missing character or world, or a label that no button has all throw. Each
        // is reported as one "cannot:" line, and the loop carries on.
        try
        {
            if (!Perform(command, words, rest))
                Console.WriteLine(Usage);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"cannot: {ex.Message}");
        }
        // Commands such as start, join and quit only request a scene. This Update carries the
        // request out, so Show describes the new scene.
        Scenes.Update();
        Show();
    }

    private static bool Perform(string command, string[] words, string rest)
    {
        FejdStartup menu = FejdStartup.instance;
        switch (command)
        {
            case "character" when words.Length == 3:
                SaveSystem.Profiles.Add(new(words[1], long.Parse(words[2])));
                return true;
            case "world" when words.Length == 3:
                SaveSystem.Worlds.Add(new(words[1], long.Parse(words[2])));
                return true;
            case "delete" when words.Length == 2:
                // A name is removed from both the characters and the worlds, so a character and a
                // world that share a name are deleted together.
                SaveSystem.Profiles.RemoveAll(profile => profile.GetFilename() == words[1]);
                SaveSystem.Worlds.RemoveAll(world => world.m_name == words[1]);
                return true;
            case "server" when words.Length >= 2:
                // Without a third word the server gets an empty password, which GameServer.Accepts
                // treats as no password at all.
                GameServer.Start(Address(words[1]), words.Length == 3 ? words[2] : "");
                return true;
            case "click" when rest.Length > 0:
                // The label must match in full. When the main menu is hidden, Buttons returns an
                // empty array, so First throws.
                Buttons(menu).First(button => Label(button) == rest).onClick.Invoke();
                return true;
            // Steps follow the player's order. ChooseCharacter searches the profile list that
            // OnStartGame fills, so OnStartGame must come first.
            case "start" when words.Length == 3:
                menu.OnStartGame();
                menu.ChooseCharacter(words[1]);
                menu.ChooseWorld(words[2]);
                menu.OnWorldStart();
                return true;
            case "join" when words.Length == 3:
                menu.OnStartGame();
                menu.ChooseCharacter(words[1]);
                menu.SetServerToJoin(Address(words[2]));
                menu.JoinServer();
                return true;
            case "tick":
                // Box only finds an active toggle. With no prompt showing it gives null, and the
                // exception from isOn is reported by Run.
                Toggle box = Box();
                box.isOn = !box.isOn;
                return true;
            case "password":
                // Only a showing prompt's field is found. Invoking onSubmit stands in for the
                // player pressing enter; ZNet listens on it and sends the text. A bare "password"
                // submits an empty string.
                GuiInputField input = ZNet.instance.m_passwordDialog.GetComponentInChildren<GuiInputField>(false);
                input.text = rest;
                input.onSubmit.Invoke(input.text);
                return true;
            case "eula" when rest is "accept" or "decline":
                menu.m_eulaWindow.Answer(rest == "accept");
                return true;
            case "language" when rest.Length > 0:
                Localization.instance.SetLanguage(rest);
                return true;
            case "quit":
                // Logout only requests the start scene; Run's Update then rebuilds the menu.
                Game.instance.Logout();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// host:port, steam:ID or playfab:ID.
    /// </summary>
    internal static ServerJoinData Address(string text)
    {
        // The split is at the last colon. "steam:42" gives head "steam" and tail "42", while
        // "box:2456" gives a dedicated host "box" on port 2456. Text with no colon gives an empty
        // head and is parsed whole as a port.
        int colon = text.LastIndexOf(':');
        string head = text.Substring(0, Math.Max(colon, 0));
        string tail = text.Substring(colon + 1);
        return head switch
        {
            "steam" => new(new ServerJoinDataSteamUser(ulong.Parse(tail))),
            "playfab" => new(new ServerJoinDataPlayFabUser(tail)),
            _ => new(new ServerJoinDataDedicated(head, ushort.Parse(tail)))
        };
    }

    /// <summary>
    /// The bool test on menu is false once the menu object is destroyed. An empty array, not null,
    /// is returned when there is no visible menu, so callers can enumerate without checks.
    /// </summary>
    internal static Button[] Buttons(FejdStartup menu) =>
        menu && menu.m_mainMenu.activeInHierarchy ? menu.m_mainMenu.GetComponentsInChildren<Button>() : new Button[0];

    /// <summary>
    /// The password prompt's Remember box, while it shows.
    /// </summary>
    internal static Toggle Box() => ZNet.instance.m_passwordDialog.GetComponentInChildren<Toggle>(false);

    /// <summary>
    /// Takes the first TMP_Text under the widget, including inactive ones, so a hidden button still
    /// has a label.
    /// </summary>
    internal static string Label(Component widget) => widget.GetComponentInChildren<TMP_Text>(true).text;

    /// <summary>
    /// While the start scene's menu exists, only its visible panels are printed. Otherwise the main
    /// scene's password prompt and the connection or hosting state are printed.
    /// </summary>
    private static void Show()
    {
        FejdStartup menu = FejdStartup.instance;
        if (menu)
        {
            // The selected object is compared with each button below to mark which one has focus.
            GameObject selected = EventSystem.current.currentSelectedGameObject;
            if (menu.m_mainMenu.activeInHierarchy)
                Console.WriteLine("main menu: " + string.Join(" | ", Buttons(menu).Select(button => Label(button) + (button.gameObject == selected ? " (selected)" : ""))));
            if (menu.m_characterSelectScreen.activeInHierarchy)
                Console.WriteLine("character selection");
            if (menu.m_connectionFailedPanel.activeInHierarchy)
                Console.WriteLine("dialog: connection failed");
            if (menu.m_eulaWindow.gameObject.activeInHierarchy)
                Console.WriteLine("EULA window: accept or decline");
            return;
        }
        ZNet network = ZNet.instance;
        if (network && network.m_passwordDialog.gameObject.activeInHierarchy)
        {
            Toggle box = Box();
            if (box is null)
                Console.WriteLine("password prompt, no Remember box");
            else
            {
                // GetWorldCorners fills the corners clockwise from bottom left. Index 1 is
                // therefore the top left, and width is top right x minus top left x.
                Vector3[] corners = new Vector3[4];
                ((RectTransform)box.transform).GetWorldCorners(corners);
                Console.WriteLine($"password prompt; box \"{Label(box)}\" {(box.isOn ? "ticked" : "unticked")}, top left at {(Vector2)corners[1]}, width {corners[2].x - corners[1].x}");
            }
        }
        // Either null step leaves character null, which prints as nothing after "as".
        string character = Game.instance?.GetPlayerProfile()?.GetFilename();
        // IsServer means this game hosts a world, so the world name is shown. A joining client
        // shows its connection status instead.
        Console.WriteLine(network && network.IsServer() ? $"playing world {ZNet.World.m_name} as {character}" : $"connection: {ZNet.GetConnectionStatus()}, as {character}");
    }
}
