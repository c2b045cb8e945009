/*
 * Checks how the plugin installs its features and keeps its data. Loading must register exactly
 * the listed Harmony patches under three owner IDs. A feature whose install throws must have its
 * patches undone and must be logged as disabled. Storage must keep passwords by key and the last
 * session across instances, and it reports failures through its callback; the game logs such a
 * failure once and goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace DalveFen;

public sealed class LoadingTests
{
    [Fact]
    public void LoadingInstallsAllThreeFeatureGroups()
    {
        Play.Reset();
        Assert.DoesNotContain("disabled", Play.LoadLog);
        // Each patch becomes "owner Type.Method", and ordinal sorting makes the comparison
        // independent of patch order.
        IEnumerable<string> patches = Harmony.GetAllPatchedMethods()
            .SelectMany(method => Harmony.GetPatchInfo(method).Owners.Select(owner => $"{owner} {method.DeclaringType.Name}.{method.Name}"));
        Assert.Equal(new[]
        {
            "calvetro.dalvefen.continue FejdStartup.Start", "calvetro.dalvefen.continue Game.Start", "calvetro.dalvefen.continue ZNet.RPC_PeerInfo",
            "calvetro.dalvefen.destination-tracking FejdStartup.LoadMainScene", "calvetro.dalvefen.password-remembering FejdStartup.Start",
            "calvetro.dalvefen.password-remembering ZNet.Awake", "calvetro.dalvefen.password-remembering ZNet.OnPasswordEntered",
            "calvetro.dalvefen.password-remembering ZNet.RPC_ClientHandshake", "calvetro.dalvefen.password-remembering ZNet.RPC_Error",
            "calvetro.dalvefen.password-remembering ZNet.RPC_PeerInfo"
        }, patches.OrderBy(patch => patch, StringComparer.Ordinal));
    }

    [Fact]
    public void AFeatureThatFailsIsRolledBackAndLogged()
    {
        Play.Reset();
        MethodInfo target = AccessTools.Method(typeof(FejdStartup), nameof(FejdStartup.OnConnectionFailedOk));
        // Patches a real method and then throws, as a missing field would, to check that the
        // partial patch is undone.
        Action<Harmony> install = harmony =>
        {
            harmony.Patch(target, new HarmonyMethod(typeof(LoadingTests).GetMethod(nameof(Skip), BindingFlags.Static | BindingFlags.NonPublic)));
            throw new MissingFieldException("ZNet", "m_gone");
        };
        // Install is private and reached by reflection; a false result marks the failed feature.
        object installed = typeof(QuickJoin).GetMethod("Install", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Play.Plugin, new object[] { "broken feature", install });
        Assert.False((bool)installed);
        Assert.Empty(Harmony.GetPatchInfo(target).Owners);
        Assert.Contains("broken feature disabled: ", Play.Log.ToString());
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original method.
    /// </summary>
    private static bool Skip() => false;

    [Fact]
    public void StorageKeepsPasswordsByKeyAndTheLastSessionForTheNextStart()
    {
        string folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "store");
        List<string> failures = new();
        Action<string, Exception> failed = (operation, _) => failures.Add(operation);
        // Each Storage is a new instance, so the reads below can only succeed from what earlier
        // instances wrote to the folder.
        new Storage(folder, failed).SavePassword("D/host/2456", "one");
        Storage storage = new(folder, failed);
        storage.SavePassword("S/76561/0", "two");
        // The default last argument comes back as IsLocal true.
        storage.SaveSession(new("alice", 5, "home", 7, default));
        Storage restarted = new(folder, failed);
        Assert.Equal(("one", "two"), (restarted.LoadPassword("D/host/2456"), restarted.LoadPassword("S/76561/0")));
        LastSession session = restarted.LoadSession();
        Assert.Equal(("alice", 5L, "home", 7L, true), (session.Character, session.CharacterId, session.WorldName, session.WorldId, session.IsLocal));
        restarted.ForgetPassword("D/host/2456");
        Assert.Null(restarted.LoadPassword("D/host/2456"));
        Assert.Empty(failures);
        // Storage rooted at last-session.txt cannot store a password; the callback gets "store a
        // password" and nothing throws.
        new Storage(Path.Combine(folder, "last-session.txt"), failed).SavePassword("P/id/0", "three");
        Assert.Equal(new[] { "store a password" }, failures);
    }

    [Fact]
    public void AFailedWriteIsLoggedOnceAndTheGameGoesOn()
    {
        Play.Reset();
        // An empty file where the storage folder belongs makes every password write fail.
        File.WriteAllText(Play.Stored, "");
        Play.Run("character alice 1", "server localhost:2456 pw");
        for (int join = 0; join < 2; join++)
        {
            Play.Run("join alice localhost:2456", "tick", "password pw");
            Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
            Play.Run("quit");
        }
        // Two failed stores must produce one log line.
        Assert.Single(Play.Log.ToString().Split('\n'), line => line.Contains("Could not store a password: "));
    }
}
