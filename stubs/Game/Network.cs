/*
 * Stand-in for the game's networking, client side, and for the game servers that players join,
 * which run here in the same process: no network. A server has an address, a password (or none)
 * and a salt of its own, and accepts only its own password hashed with its own salt.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using GUIFramework;
using UnityEngine;

public sealed class ZNet : MonoBehaviour
{
    private static string m_serverPasswordSalt = "";
    private static ConnectionStatus m_connectionStatus;
    private static ServerJoinData joinData;
    public static bool m_loadError;
    public static bool m_openServer;
    public static bool m_publicServer;
    public static string m_serverPassword;
    public RectTransform m_connectingDialog;
    public RectTransform m_passwordDialog;
    private ZRpc m_tempPasswordRPC;

    public enum ConnectionStatus { None, Connecting, Connected, ErrorConnectFailed, ErrorPassword }

    public static ZNet instance { get; private set; }
    /// <summary>
    /// The hosted world; null when this game joins a server.
    /// </summary>
    public static World World { get; private set; }

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public bool IsServer() => World is not null;
    /// <summary>
    /// This stub always returns false. In the game it reports whether the process runs as a
    /// dedicated server.
    /// </summary>
    public bool IsDedicated() => false;

    internal static void SetServer(World world, bool open, bool isPublic, string password, ServerJoinData join)
    {
        World = world;
        m_openServer = open;
        m_publicServer = isPublic;
        m_serverPassword = password;
        joinData = join;
    }

    private void Awake()
    {
        instance = this;
        m_connectionStatus = ConnectionStatus.None;
        m_passwordDialog.GetComponentInChildren<GuiInputField>(true).onSubmit.AddListener(OnPasswordEntered);
    }

    /// <summary>
    /// The client's first frame: it connects to the server to join.
    /// </summary>
    internal void Connect()
    {
        if (IsServer())
            return;
        GameServer server = GameServer.Find(joinData);
        if (server is null)
        {
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            Scenes.Load("start");
            return;
        }
        m_connectionStatus = ConnectionStatus.Connecting;
        m_connectingDialog.gameObject.SetActive(true);
        RPC_ClientHandshake(new(server), !string.IsNullOrEmpty(server.Password), server.Salt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ClientHandshake(ZRpc rpc, bool needPassword, string salt)
    {
        if (!needPassword)
        {
            SendPeerInfo(rpc);
            return;
        }
        m_serverPasswordSalt = salt;
        m_tempPasswordRPC = rpc;
        m_connectingDialog.gameObject.SetActive(false);
        if (FejdStartup.ServerPassword is not null)
            SendPeerInfo(rpc, FejdStartup.ServerPassword);
        else
            m_passwordDialog.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnPasswordEntered(string password)
    {
        m_passwordDialog.gameObject.SetActive(false);
        SendPeerInfo(m_tempPasswordRPC, password);
    }

    /// <summary>
    /// A refused password ends the connection, and the game leaves for the start scene.
    /// </summary>
    private void SendPeerInfo(ZRpc rpc, string password = "")
    {
        // In this stub the client checks the hash against the in-process server itself. In the
        // game the client sends the hash to the server, and the server decides.
        if (rpc.server.Accepts(GameServer.Hash(password, m_serverPasswordSalt)))
        {
            RPC_PeerInfo(rpc, new());
            return;
        }
        RPC_Error(rpc, (int)ConnectionStatus.ErrorPassword);
        rpc.connected = false;
        Scenes.Load("start");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage package) => m_connectionStatus = ConnectionStatus.Connected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Error(ZRpc rpc, int error) => m_connectionStatus = (ConnectionStatus)error;
}

public sealed class ZRpc
{
    internal readonly GameServer server;
    internal bool connected = true;

    internal ZRpc(GameServer server)
    {
        this.server = server;
    }

    public bool IsConnected() => connected;
}

/// <summary>
/// Empty in this stub. In the game a package carries the serialized data of an RPC.
/// </summary>
public sealed class ZPackage
{
}

public sealed class GameServer
{
    private static readonly Dictionary<string, GameServer> running = new(StringComparer.OrdinalIgnoreCase);
    internal readonly string Salt = Guid.NewGuid().ToString("N");

    public string Password { get; private set; }

    /// <summary>
    /// Starts a server at the address, or changes the password of the one already there.
    /// </summary>
    public static void Start(ServerJoinData address, string password)
    {
        string key = address.ToString();
        if (!running.TryGetValue(key, out GameServer server))
            running[key] = server = new();
        server.Password = password;
    }

    public static void StopAll() => running.Clear();

    internal static GameServer Find(ServerJoinData address) => running.TryGetValue(address.ToString(), out GameServer server) ? server : null;

    internal static string Hash(string password, string salt)
    {
        using SHA256 sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password + salt)));
    }

    internal bool Accepts(string hash) => string.IsNullOrEmpty(Password) || hash == Hash(Password, Salt);
}

public enum ServerJoinDataType { None, Dedicated, SteamUser, PlayFab }

/// <summary>
/// A server's address: a dedicated host and port, a Steam user or a PlayFab player.
/// </summary>
public readonly struct ServerJoinData
{
    public static readonly ServerJoinData None = default;
    public readonly ServerJoinDataType m_type;

    public ServerJoinData(ServerJoinDataDedicated dedicated)
    {
        m_type = ServerJoinDataType.Dedicated;
        Dedicated = dedicated;
    }

    public ServerJoinData(ServerJoinDataSteamUser steamUser)
    {
        m_type = ServerJoinDataType.SteamUser;
        SteamUser = steamUser;
    }

    public ServerJoinData(ServerJoinDataPlayFabUser playFabUser)
    {
        m_type = ServerJoinDataType.PlayFab;
        PlayFabUser = playFabUser;
    }

    public ServerJoinDataDedicated Dedicated { get; }
    public ServerJoinDataSteamUser SteamUser { get; }
    public ServerJoinDataPlayFabUser PlayFabUser { get; }
    public bool IsValid => m_type != ServerJoinDataType.None;

    public override string ToString() => m_type switch
    {
        ServerJoinDataType.Dedicated => $"{Dedicated.m_host}:{Dedicated.m_port}",
        ServerJoinDataType.SteamUser => $"steam:{SteamUser.m_joinUserID}",
        ServerJoinDataType.PlayFab => $"playfab:{PlayFabUser.m_remotePlayerId}",
        _ => ""
    };
}

public sealed class ServerJoinDataDedicated
{
    public readonly string m_host;
    public readonly ushort m_port;

    public ServerJoinDataDedicated(string host, ushort port)
    {
        m_host = host;
        m_port = port;
    }
}

public sealed class ServerJoinDataSteamUser
{
    public readonly ulong m_joinUserID;

    public ServerJoinDataSteamUser(ulong joinUserID)
    {
        m_joinUserID = joinUserID;
    }
}

public sealed class ServerJoinDataPlayFabUser
{
    public readonly string m_remotePlayerId;

    public ServerJoinDataPlayFabUser(string remotePlayerId)
    {
        m_remotePlayerId = remotePlayerId;
    }
}
