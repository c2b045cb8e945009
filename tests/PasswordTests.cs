/*
 * Tests the remember-password box on the server password prompt. A password is stored only when
 * the box is ticked and the server accepts it; it is then sent on the next join with no prompt. A
 * password from the menu overrides the stored one, and with the setting off there is no box. A
 * stored password the server refuses is deleted, and the join is retried with the prompt.
 */
using System.IO;
using GUIFramework;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DalveFen;

public sealed class PasswordTests
{
    [Fact]
    public void ATickedAcceptedPasswordIsStoredAndSubmittedOnTheNextJoin()
    {
        Play.Reset();
        Play.Run("character alice 1", "server localhost:2456 pw", "language Ukrainian", "join alice localhost:2456");
        Toggle box = Program.Box();
        // The box is localized and starts unticked.
        Assert.Equal(("Запам'ятати пароль", false), (Program.Label(box), box.isOn));
        Vector3[] input = new Vector3[4];
        Vector3[] under = new Vector3[4];
        ((RectTransform)ZNet.instance.m_passwordDialog.GetComponentInChildren<GuiInputField>(true).transform).GetWorldCorners(input);
        ((RectTransform)box.transform).GetWorldCorners(under);
        // Corners run bottom-left, top-left, top-right, bottom-right, so the box's top edge sits 6
        // units below the field and spans from its left edge to its right.
        Assert.Equal((input[0].x, input[0].y - 6, input[3].x), (under[1].x, under[1].y, under[2].x));
        // On the rejoin, neither the prompt nor the connecting dialog stays open.
        Play.Run("tick", "password pw", "quit", "join alice localhost:2456");
        Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
        Assert.False(Play.Prompting);
        Assert.False(ZNet.instance.m_connectingDialog.gameObject.activeSelf);
    }

    [Theory]
    [InlineData(false, "password pw")]
    [InlineData(true, "password")]
    [InlineData(true, "password wrong")]
    public void NothingIsStoredUntickedEmptyOrWrong(bool tick, string typed)
    {
        Play.Reset();
        Play.Run("character alice 1", "server localhost:2456 pw", "join alice localhost:2456");
        if (tick)
            Play.Run("tick");
        Play.Run(typed);
        // Quitting is needed only where the typed password got into the game.
        if (Game.instance)
            Play.Run("quit");
        Play.Run("join alice localhost:2456");
        Assert.True(Play.Prompting);
    }

    [Fact]
    public void AMenuPasswordOrTheSettingOffKeepsTheStoredOneBack()
    {
        Play.Reset();
        Play.Run("character alice 1", "server localhost:2456 old", "join alice localhost:2456", "tick", "password old", "quit", "server localhost:2456 new");
        // The menu's new password wins over the stored old one.
        FejdStartup.ServerPassword = "new";
        Play.Run("join alice localhost:2456");
        Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
        FejdStartup.ServerPassword = null;
        Play.Run("quit", "server localhost:2456 old");
        Play.Settings("Remember passwords = false");
        Play.Run("join alice localhost:2456");
        Assert.True(Play.Prompting);
        Assert.Null(Program.Box());
    }

    [Fact]
    public void ARefusedStoredPasswordIsForgottenAndTheJoinRetriedWithThePrompt()
    {
        Play.Reset();
        Play.Run("character alice 1", "character bob 2", "server localhost:2456 old", "join bob localhost:2456", "tick", "password old", "quit");
        Play.Run("server localhost:2456 new", "join bob localhost:2456");
        // The refused stored password leaves no .password file.
        Assert.Empty(Directory.GetFiles(Play.Stored, "*.password"));
        Play.Run("eula accept");
        // After the EULA, the retried join prompts, still as bob.
        Assert.True(Play.Prompting);
        Assert.Equal("bob", Game.instance.GetPlayerProfile().GetFilename());
        Play.Run("tick", "password new", "quit", "join bob localhost:2456");
        Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
        Assert.False(Play.Prompting);
    }
}
