/*
 * Plugin entry point that patches menu and network methods in independent Harmony feature groups.
 * The join destination is captured from the menu's join data. Password hooks either answer the
 * handshake with a stored password or track one the player typed with the toggle on, save it when
 * peer info comes back, and forget it and queue a rejoin when an automatic attempt is rejected.
 * Finished local and server sessions are stored for Continue, which Resolve and Resume turn back
 * into a world start or a join.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DalveFen;

[BepInPlugin(Guid, "DalveFen", "1.0.0")]
public sealed class QuickJoin : BaseUnityPlugin
{
    private const string Guid = "calvetro.dalvefen";

    /// <summary>
    /// Patch methods are static, so they reach plugin state through this reference, which Awake
    /// sets.
    /// </summary>
    private static QuickJoin instance;
    /// <summary>
    /// Operation names already logged by LogFailure; each one is reported at most once per run.
    /// </summary>
    private readonly HashSet<string> reported = new();
    private ConfigEntry<bool> rememberPasswords;
    private ConfigEntry<bool> continueButton;
    private Storage storage;
    /// <summary>
    /// Server of the current join, or default for a local world; its PasswordKey is null in the
    /// local case, so password and server-session hooks skip it.
    /// </summary>
    private ServerTarget target;
    /// <summary>
    /// Pending password submission; it is matched by its RPC against later peer-info and error
    /// replies.
    /// </summary>
    private PasswordAttempt attempt;
    /// <summary>
    /// Session to rejoin after an automatic password was rejected; the next menu Start consumes it.
    /// </summary>
    private LastSession retry;
    /// <summary>
    /// Key whose next handshake must not use a stored password, so the rejoin after a rejection
    /// shows the normal prompt.
    /// </summary>
    private string skipSavedPasswordFor;
    private Toggle toggleTemplate;
    private Toggle passwordToggle;
    private bool passwordsReady;
    private bool continueReady;
    private Action<ZNet, ZRpc, string> sendPeerInfo;
    private AccessTools.FieldRef<string> salt;
    private AccessTools.FieldRef<ZNet, ZRpc> passwordRpc;

    internal AccessTools.FieldRef<FejdStartup, Button[]> MenuButtons;
    internal AccessTools.FieldRef<FejdStartup, Button> SelectedMenuButton;
    private AccessTools.FieldRef<FejdStartup, List<PlayerProfile>> profiles;
    private AccessTools.FieldRef<FejdStartup, int> profileIndex;
    private AccessTools.FieldRef<FejdStartup, World> selectedWorld;

    private void Awake()
    {
        instance = this;
        rememberPasswords = Config.Bind("General", "Remember passwords", true, "Offer to remember server passwords and submit them on later joins.");
        continueButton = Config.Bind("General", "Continue button", true, "Show Continue on the main menu when the last character and destination are available.");
        storage = new(Path.Combine(Paths.ConfigPath, Guid), LogFailure);

        // Destination tracking feeds both other features, so if it cannot be patched neither of
        // them is installed.
        if (!Install("destination tracking", h => Hook<FejdStartup>(h, "LoadMainScene", nameof(TrackDestination))))
            return;
        passwordsReady = Install("password remembering", h =>
        {
            sendPeerInfo = AccessTools.MethodDelegate<Action<ZNet, ZRpc, string>>(Method<ZNet>("SendPeerInfo", typeof(ZRpc), typeof(string)));
            salt = AccessTools.StaticFieldRefAccess<string>(AccessTools.DeclaredField(typeof(ZNet), "m_serverPasswordSalt"));
            passwordRpc = AccessTools.FieldRefAccess<ZNet, ZRpc>("m_tempPasswordRPC");
            // A null accessor is turned into an exception so that Install rolls this feature back.
            if (salt is null || passwordRpc is null)
                throw new MissingFieldException("Password handshake fields");
            Hook<FejdStartup>(h, "Start", null, nameof(PrepareRemembering));
            Hook<ZNet>(h, "Awake", null, nameof(PreparePasswordDialog));
            Hook<ZNet>(h, "RPC_ClientHandshake", nameof(SubmitSavedPassword), null, typeof(ZRpc), typeof(bool), typeof(string));
            Hook<ZNet>(h, "OnPasswordEntered", nameof(TrackEnteredPassword), null, typeof(string));
            Hook<ZNet>(h, "RPC_PeerInfo", null, nameof(SaveAcceptedPassword), typeof(ZRpc), typeof(ZPackage));
            Hook<ZNet>(h, "RPC_Error", null, nameof(HandlePasswordError), typeof(ZRpc), typeof(int));
        });
        continueReady = Install("Continue", h =>
        {
            MenuButtons = AccessTools.FieldRefAccess<FejdStartup, Button[]>("m_menuButtons");
            SelectedMenuButton = AccessTools.FieldRefAccess<FejdStartup, Button>("m_menuSelectedButton");
            profiles = AccessTools.FieldRefAccess<FejdStartup, List<PlayerProfile>>("m_profiles");
            profileIndex = AccessTools.FieldRefAccess<FejdStartup, int>("m_profileIndex");
            selectedWorld = AccessTools.FieldRefAccess<FejdStartup, World>("m_world");
            if (MenuButtons is null || SelectedMenuButton is null || profiles is null || profileIndex is null || selectedWorld is null)
                throw new MissingFieldException("Menu and save selection fields");
            Hook<FejdStartup>(h, "Start", null, nameof(PrepareContinue));
            Hook<Game>(h, "Start", null, nameof(RecordLocalSession));
            Hook<ZNet>(h, "RPC_PeerInfo", null, nameof(RecordServerSession), typeof(ZRpc), typeof(ZPackage));
        });
    }

    /// <summary>
    /// Each feature gets its own Harmony id from its name, for example "password remembering"
    /// becomes the Guid plus ".password-remembering". UnpatchAll with that id on failure therefore
    /// removes only the patches this feature had already applied before the error.
    /// </summary>
    private bool Install(string feature, Action<Harmony> install)
    {
        Harmony harmony = new($"{Guid}.{feature.Replace(' ', '-').ToLowerInvariant()}");
        try
        {
            install(harmony);
            return true;
        }
        catch (Exception ex)
        {
            harmony.UnpatchAll(harmony.Id);
            Logger.LogError($"{feature} disabled: {ex.GetBaseException().Message}");
            return false;
        }
    }

    /// <summary>
    /// Takes only a method declared directly on T with exactly these parameter types, and throws
    /// when none exists, so a changed signature fails the install instead of patching nothing.
    /// </summary>
    private static MethodInfo Method<T>(string name, params Type[] args) =>
        AccessTools.DeclaredMethod(typeof(T), name, args) ?? throw new MissingMethodException(typeof(T).Name, name);

    private static void Hook<T>(Harmony harmony, string method, string prefix = null, string postfix = null, params Type[] args)
    {
        harmony.Patch(Method<T>(method, args),
            prefix is null ? null : new HarmonyMethod(MethodHook(prefix)),
            postfix is null ? null : new HarmonyMethod(MethodHook(postfix)));
    }

    /// <summary>
    /// Patch methods are looked up by name among this class's non-public static methods.
    /// </summary>
    private static MethodInfo MethodHook(string name) =>
        typeof(QuickJoin).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);

    private void LogFailure(string operation, Exception ex)
    {
        if (reported.Add(operation))
            Logger.LogError($"Could not {operation}: {ex.GetType().Name}.");
    }

    /// <summary>
    /// Only the first call is logged; later calls see the flag already cleared. DisablePasswords
    /// works the same way.
    /// </summary>
    internal void DisableContinue(string reason)
    {
        if (!continueReady)
            return;
        continueReady = false;
        Logger.LogError($"Continue disabled: {reason}");
    }

    internal void DisablePasswords(string reason)
    {
        if (!passwordsReady)
            return;
        passwordsReady = false;
        Logger.LogError($"Password remembering disabled: {reason}");
    }

    /// <summary>
    /// Runs before the main scene loads. With no local world set, the menu's join data becomes the
    /// target; otherwise the target is cleared. A leftover skip key for a different server is
    /// dropped so it cannot affect a later join there.
    /// </summary>
    private static void TrackDestination(FejdStartup __instance)
    {
        QuickJoin plugin = instance;
        plugin.target = ZNet.World is null ? ServerTarget.FromJoinData(__instance.GetServerToJoin()) : default;
        plugin.attempt = null;
        if (plugin.skipSavedPasswordFor is not null && plugin.skipSavedPasswordFor != plugin.target.PasswordKey)
            plugin.skipSavedPasswordFor = null;
    }

    /// <summary>
    /// After each menu start, builds the toggle template once under the plugin object, then
    /// consumes any queued retry by rejoining with the matching character.
    /// </summary>
    private static void PrepareRemembering(FejdStartup __instance)
    {
        QuickJoin plugin = instance;
        if (!plugin.passwordsReady)
            return;
        if (!plugin.toggleTemplate)
        {
            plugin.toggleTemplate = GameUi.MakeToggleTemplate(__instance, plugin.transform);
            if (!plugin.toggleTemplate)
            {
                plugin.DisablePasswords("the vanilla world toggle template was not found.");
                return;
            }
        }
        LastSession session = plugin.retry;
        plugin.retry = null;
        // The retry was cleared before this check, so it is tried at most once, even when
        // remembering is off or no character matches.
        if (!plugin.rememberPasswords.Value || session is null)
            return;
        foreach (PlayerProfile profile in SaveSystem.GetAllPlayerProfiles())
            if (session.Matches(profile))
            {
                // The skip key makes the next handshake for this server fall through to the normal
                // prompt; OnConnectionFailedOk is called before the join starts.
                plugin.skipSavedPasswordFor = session.Server.PasswordKey;
                __instance.OnConnectionFailedOk();
                Join(__instance, profile, session.Server.ToJoinData());
                return;
            }
    }

    /// <summary>
    /// Adds the remember toggle to each non-dedicated ZNet's password dialog; if that fails, the
    /// whole password feature is disabled.
    /// </summary>
    private static void PreparePasswordDialog(ZNet __instance)
    {
        QuickJoin plugin = instance;
        if (!plugin.passwordsReady || __instance.IsDedicated() || !plugin.toggleTemplate)
            return;
        plugin.passwordToggle = GameUi.AddPasswordToggle(__instance.m_passwordDialog, plugin.toggleTemplate, () => plugin.rememberPasswords.Value);
        if (!plugin.passwordToggle)
            plugin.DisablePasswords("the vanilla password dialog or its input was not found.");
    }

    /// <summary>
    /// Prefix on the client handshake. Returning true runs the game's handler; returning false
    /// skips it. When a stored password applies, __2 goes into the salt field, the connecting
    /// dialog hides, and SendPeerInfo is called with that password.
    /// </summary>
    private static bool SubmitSavedPassword(ZNet __instance, ZRpc __0, bool __1, string __2)
    {
        QuickJoin plugin = instance;
        if (!__1 || __instance.IsServer() || !plugin.passwordsReady || !plugin.rememberPasswords.Value || !plugin.passwordToggle)
            return true;
        string key = plugin.target.PasswordKey;
        if (key is null)
            return true;
        // The skip applies to one handshake only and is cleared as it is used.
        if (key == plugin.skipSavedPasswordFor)
        {
            plugin.skipSavedPasswordFor = null;
            return true;
        }
        // A password already given through the menu takes precedence over the stored one.
        if (FejdStartup.ServerPassword is not null)
            return true;
        if (!__instance.m_connectingDialog)
        {
            plugin.DisablePasswords("the vanilla connecting dialog was not found.");
            return true;
        }
        string password = plugin.storage.LoadPassword(key);
        if (string.IsNullOrEmpty(password))
            return true;

        // The attempt carries nothing to save, which makes it automatic: success saves nothing,
        // and a password error forgets the key.
        plugin.attempt = new(__0, key);
        plugin.salt() = __2;
        __instance.m_connectingDialog.gameObject.SetActive(false);
        plugin.sendPeerInfo(__instance, __0, password);
        return false;
    }

    /// <summary>
    /// Prefix on the prompt's submit. When the toggle is on and the text is not empty, it records a
    /// manual attempt on the connected password RPC, keeping the typed text to save only if that
    /// RPC later receives peer info.
    /// </summary>
    private static void TrackEnteredPassword(ZNet __instance, string __0)
    {
        QuickJoin plugin = instance;
        if (__instance.IsServer() || !plugin.passwordsReady || !plugin.rememberPasswords.Value || !plugin.passwordToggle ||
            !plugin.passwordToggle.isOn || string.IsNullOrEmpty(__0))
            return;
        ZRpc rpc = plugin.passwordRpc(__instance);
        string key = plugin.target.PasswordKey;
        if (key is not null && rpc is not null && rpc.IsConnected())
            plugin.attempt = new(rpc, key, __0);
    }

    /// <summary>
    /// Peer info arriving on the attempt's RPC while connected ends the attempt. Only a manual
    /// attempt is written, because an automatic one came from storage.
    /// </summary>
    private static void SaveAcceptedPassword(ZNet __instance, ZRpc __0)
    {
        QuickJoin plugin = instance;
        if (__instance.IsServer() || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected || plugin.attempt?.Rpc != __0)
            return;
        PasswordAttempt attempt = plugin.attempt;
        plugin.attempt = null;
        if (plugin.passwordsReady && plugin.rememberPasswords.Value && !attempt.Automatic)
            plugin.storage.SavePassword(attempt.Key, attempt.ToSave);
    }

    /// <summary>
    /// Any error on the attempt's RPC ends the attempt. Only a password error on an automatic
    /// attempt forgets the stored password and queues a retry with the current character and
    /// target. A manual attempt that fails is simply never saved.
    /// </summary>
    private static void HandlePasswordError(ZNet __instance, ZRpc __0, int __1)
    {
        QuickJoin plugin = instance;
        if (__instance.IsServer() || plugin.attempt?.Rpc != __0)
            return;
        PasswordAttempt attempt = plugin.attempt;
        plugin.attempt = null;
        if (!attempt.Automatic || __1 != (int)ZNet.ConnectionStatus.ErrorPassword)
            return;
        plugin.storage.ForgetPassword(attempt.Key);
        PlayerProfile profile = Game.instance?.GetPlayerProfile();
        if (profile is not null)
            plugin.retry = new(profile, null, plugin.target);
    }

    private static void PrepareContinue(FejdStartup __instance)
    {
        if (instance.continueReady)
            GameUi.AddContinueButton(__instance, instance);
    }

    /// <summary>
    /// Records only a hosted, non-dedicated local world that loaded without error. The session
    /// keeps the world and a default target, which marks it local.
    /// </summary>
    private static void RecordLocalSession(Game __instance)
    {
        QuickJoin plugin = instance;
        ZNet network = ZNet.instance;
        if (!plugin.continueReady || !network || !network.IsServer() || network.IsDedicated() || ZNet.m_loadError)
            return;
        PlayerProfile profile = __instance.GetPlayerProfile();
        if (profile is not null && ZNet.World is not null)
            plugin.storage.SaveSession(new(profile, ZNet.World, default));
    }

    /// <summary>
    /// Records a client session once peer info arrives while connected, using the target captured
    /// at join; joins with no key are skipped.
    /// </summary>
    private static void RecordServerSession(ZNet __instance)
    {
        QuickJoin plugin = instance;
        if (!plugin.continueReady || __instance.IsServer() || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected ||
            plugin.target.PasswordKey is null)
            return;
        PlayerProfile profile = Game.instance?.GetPlayerProfile();
        if (profile is not null)
            plugin.storage.SaveSession(new(profile, null, plugin.target));
    }

    /// <summary>
    /// Returns null when Continue is unavailable or turned off in config, which hides the button.
    /// </summary>
    internal LastSession ReadSession() => continueReady && continueButton.Value ? storage.LoadSession() : null;

    /// <summary>
    /// Succeeds only when a character with the same file name and id still exists, and then either
    /// the server target converts to valid join data, or a world with the same id and name exists
    /// with no data error. On failure the outputs keep their empty values; world stays null for
    /// server sessions, which tells Resume to join.
    /// </summary>
    internal static bool Resolve(LastSession session, out List<PlayerProfile> characters, out int index, out World world,
        out ServerJoinData join)
    {
        characters = null;
        index = -1;
        world = null;
        join = ServerJoinData.None;
        if (session is null)
            return false;
        characters = SaveSystem.GetAllPlayerProfiles();
        index = characters.FindIndex(session.Matches);
        if (index < 0)
            return false;
        if (!session.IsLocal)
        {
            join = session.Server.ToJoinData();
            return join.IsValid;
        }
        foreach (World entry in SaveSystem.GetWorldList())
            if (entry.m_uid == session.WorldId && entry.m_name == session.WorldName && entry.m_dataError == World.SaveDataError.NoError)
            {
                world = entry;
                return true;
            }
        return false;
    }

    /// <summary>
    /// Resolves again at click time because saves may have changed since the button was shown. For
    /// a local world it sets the menu's character list, index and world, clears the open and public
    /// toggles and the password text, then calls OnWorldStart.
    /// </summary>
    internal bool Resume(FejdStartup menu)
    {
        if (!Resolve(ReadSession(), out List<PlayerProfile> characters, out int index, out World world, out ServerJoinData join))
            return false;
        PlayerProfile profile = characters[index];
        if (world is null)
        {
            Join(menu, profile, join);
            return true;
        }
        profiles(menu) = characters;
        profileIndex(menu) = index;
        selectedWorld(menu) = world;
        SelectCharacter(profile);
        menu.m_openServerToggle.SetIsOnWithoutNotify(false);
        menu.m_publicServerToggle.SetIsOnWithoutNotify(false);
        menu.m_serverPassword.text = "";
        menu.OnWorldStart();
        return true;
    }

    private static void SelectCharacter(PlayerProfile profile)
    {
        PlatformPrefs.SetString("profile", profile.GetFilename());
        Game.SetProfile(profile.GetFilename(), profile.m_fileSource);
    }

    /// <summary>
    /// When the EULA flag is not set, the EULA window opens first and the join goes ahead only if
    /// the player accepts.
    /// </summary>
    private static void Join(FejdStartup menu, PlayerProfile profile, ServerJoinData join)
    {
        void Start()
        {
            SelectCharacter(profile);
            menu.SetServerToJoin(join);
            menu.JoinServer();
        }
        if (PlatformPrefs.GetBool("EulaAccepted", false))
            Start();
        else
            menu.m_eulaWindow.Open(accepted =>
            {
                if (accepted)
                    Start();
            });
    }

    private sealed class PasswordAttempt
    {
        internal PasswordAttempt(ZRpc rpc, string key, string toSave = null)
        {
            Rpc = rpc;
            Key = key;
            ToSave = toSave;
        }

        internal ZRpc Rpc { get; }
        internal string Key { get; }
        internal string ToSave { get; }
        internal bool Automatic => ToSave is null;
    }
}

/// <summary>
/// Identity of a join destination: Kind 'D' with host and port, 'S' with the user id as decimal
/// text, 'P' with the remote player id. Default has Kind 0 and no host, which marks a local
/// session.
/// </summary>
internal readonly struct ServerTarget
{
    internal readonly char Kind;
    internal readonly string Host;
    internal readonly ushort Port;

    internal ServerTarget(char kind, string host, ushort port = 0)
    {
        Kind = kind;
        Host = host;
        Port = port;
    }

    internal static ServerTarget FromJoinData(ServerJoinData data)
    {
        switch (data.m_type)
        {
            case ServerJoinDataType.Dedicated:
                ServerJoinDataDedicated dedicated = data.Dedicated;
                string host = dedicated.m_host;
                if (System.Net.IPAddress.TryParse(host, out System.Net.IPAddress address))
                    host = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
                return new('D', host?.ToLowerInvariant(), dedicated.m_port);
            case ServerJoinDataType.SteamUser:
                return new('S', ((ulong)data.SteamUser.m_joinUserID).ToString(System.Globalization.CultureInfo.InvariantCulture));
            case ServerJoinDataType.PlayFab:
                return new('P', data.PlayFabUser.m_remotePlayerId);
            default:
                return default;
        }
    }

    /// <summary>
    /// Returns None for an empty host, a dedicated target with port 0, or a Steam id that is not
    /// plain digits; Resolve then rejects the session.
    /// </summary>
    internal ServerJoinData ToJoinData()
    {
        if (string.IsNullOrEmpty(Host))
            return ServerJoinData.None;
        switch (Kind)
        {
            case 'D' when Port != 0:
                return new(new ServerJoinDataDedicated(Host, Port));
            case 'S' when ulong.TryParse(Host, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ulong id):
                return new(new ServerJoinDataSteamUser(id));
            case 'P':
                return new(new ServerJoinDataPlayFabUser(Host));
            default:
                return ServerJoinData.None;
        }
    }

    internal string PasswordKey => string.IsNullOrEmpty(Host) ? null :
        $"{Kind}/{Host}/{Port.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
}

/// <summary>
/// Stored record of the last session. A character matches only when both its file name and its
/// player id agree. Kind 0 in Server marks a local world identified by WorldName and WorldId.
/// </summary>
internal sealed class LastSession
{
    internal readonly string Character;
    internal readonly long CharacterId;
    internal readonly string WorldName;
    internal readonly long WorldId;
    internal readonly ServerTarget Server;

    internal LastSession(string character, long characterId, string worldName, long worldId, ServerTarget server)
    {
        Character = character;
        CharacterId = characterId;
        WorldName = worldName;
        WorldId = worldId;
        Server = server;
    }

    internal LastSession(PlayerProfile profile, World world, ServerTarget server)
        : this(profile.GetFilename(), profile.GetPlayerID(), world?.m_name ?? "", world?.m_uid ?? 0, server)
    {
    }

    internal bool IsLocal => Server.Kind == 0;
    internal bool Matches(PlayerProfile profile) => profile.GetFilename() == Character && profile.GetPlayerID() == CharacterId;
}
