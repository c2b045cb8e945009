/*
 * Drives the plugin's Continue button through scripted play. Continue must come first on the menu
 * and must restart the last local world, or rejoin the last server after the EULA, with the same
 * character; the menu's open, public and password choices are not carried over. It is left out
 * when that character or world is gone, corrupt or recreated under another number, when the
 * setting is off, or when the menu's start method is not OnStartGame.
 */
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace DalveFen;

public sealed class ContinueTests
{
    private static string[] Labels() => Program.Buttons(FejdStartup.instance).Select(Program.Label).ToArray();

    [Fact]
    public void ContinueRestartsTheLastWorldWithItsCharacter()
    {
        Play.Reset();
        Play.Run("character alice 1", "character bob 2", "world home 7", "start bob home", "quit");
        FejdStartup menu = FejdStartup.instance;
        Button[] buttons = Program.Buttons(menu);
        Assert.Equal(new[] { "Continue", "Start Game", "Settings", "Exit" }, Labels());
        Assert.Equal(buttons, Play.Plugin.MenuButtons(menu));
        // Continue and Start Game point at each other through navigation, down and up.
        Assert.Equal(new Selectable[] { buttons[1], buttons[0] }, new[] { buttons[0].navigation.selectOnDown, buttons[1].navigation.selectOnUp });
        Play.Run("language Ukrainian");
        Assert.Equal("Продовжити", Program.Label(buttons[0]));
        // Continue must start closed, private and without a password whatever these menu choices
        // are.
        menu.m_openServerToggle.isOn = menu.m_publicServerToggle.isOn = true;
        menu.m_serverPassword.text = "secret";
        Play.Run("click Продовжити");
        Assert.Equal(("home", "bob", false, false, ""),
            (ZNet.World.m_name, Game.instance.GetPlayerProfile().GetFilename(), ZNet.m_openServer, ZNet.m_publicServer, ZNet.m_serverPassword));
    }

    [Fact]
    public void ContinueHidesWhenItsCharacterOrWorldIsGoneOrBrokenOrTheSettingIsOff()
    {
        Play.Reset();
        Play.Run("character alice 1", "world home 7", "start alice home", "quit");
        Assert.Equal("Continue", Labels()[0]);
        SaveSystem.Worlds[0].m_dataError = World.SaveDataError.Corrupt;
        // Settings loads the start scene again, so the menu is rebuilt from the changed saves.
        Play.Settings("");
        Assert.Equal("Start Game", Labels()[0]);
        Play.Run("delete home");
        Play.Settings("");
        Assert.Equal("Start Game", Labels()[0]);
        // Recreating alice under number 2 still hides Continue, so the session matches more than
        // the character's name.
        Play.Run("world home 7", "delete alice", "character alice 2");
        Play.Settings("");
        Assert.Equal("Start Game", Labels()[0]);
        Play.Run("delete alice", "character alice 1");
        Play.Settings("Continue button = false");
        Assert.Equal(new[] { "Start Game", "Settings", "Exit" }, Labels());
        Assert.Equal(3, Play.Plugin.MenuButtons(FejdStartup.instance).Length);
    }

    [Fact]
    public void ContinueHidesInsteadWhenTheSavesChangedSinceTheMenuShowed()
    {
        Play.Reset();
        Play.Run("character alice 1", "world home 7", "start alice home", "quit");
        FejdStartup menu = FejdStartup.instance;
        Button resume = Program.Buttons(menu)[0];
        resume.Select();
        // SelectedMenuButton returns a reference, which lets the test set the plugin's tracked
        // selection.
        Play.Plugin.SelectedMenuButton(menu) = resume;
        // The world goes after the menu was built, so this click removes Continue in place,
        // keeping the same menu and moving both selections to Start Game.
        Play.Run("delete home", "click Continue");
        Assert.Equal(new[] { "Start Game", "Settings", "Exit" }, Labels());
        Assert.Equal(menu, FejdStartup.instance);
        Assert.Equal("Start Game", Program.Label(Play.Plugin.SelectedMenuButton(menu)));
        Assert.Equal("Start Game", EventSystem.current.currentSelectedGameObject.name);
    }

    [Fact]
    public void ContinueRejoinsTheLastServerWithItsCharacterAfterTheEula()
    {
        Play.Reset();
        Play.Run("character alice 1", "character bob 2", "server steam:76561", "join bob steam:76561", "quit", "click Continue");
        Assert.True(FejdStartup.instance.m_eulaWindow.gameObject.activeSelf);
        Play.Run("eula decline");
        Assert.True(FejdStartup.instance);
        Play.Run("click Continue", "eula accept");
        Assert.Equal((ZNet.ConnectionStatus.Connected, "bob"), (ZNet.GetConnectionStatus(), Game.instance.GetPlayerProfile().GetFilename()));
        Play.Run("quit", "click Continue");
        // After one acceptance, Continue reaches the game.
        Assert.True(Game.instance);
    }

    [Fact]
    public void AMenuWithoutStartGameDisablesContinue()
    {
        Play.Reset();
        Play.Run("character alice 1", "world home 7", "start alice home");
        // With the start method renamed, returning to the menu logs that Continue is disabled and
        // adds no ContinueMenuUi.
        Scenes.StartGameMethod = "OnPlay";
        try
        {
            Play.Run("quit");
            Assert.Contains("Continue disabled: ", Play.Log.ToString());
            Assert.Equal(new[] { "Start Game", "Settings", "Exit" }, Labels());
            Assert.Null(FejdStartup.instance.m_mainMenu.GetComponent<ContinueMenuUi>());
        }
        finally
        {
            // Plugin is one shared static instance, so both the method name and its private
            // continueReady flag are restored for later tests.
            Scenes.StartGameMethod = nameof(FejdStartup.OnStartGame);
            typeof(QuickJoin).GetField("continueReady", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Play.Plugin, true);
        }
    }
}
