// Stand-in for the game's GameNetworkManager: the game version, the lobby it is in or hosts, and its own
// handlers for Steam's lobby events; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public int gameVersionNum = 50;
    public bool waitingForLobbyDataRefresh;
    public bool isHostingGame;
    public Lobby? currentLobby;
    public List<SteamId> steamIdsInLobby = new List<SteamId>();

    /// <summary>
    /// The quick menu's player name slots, filled as members join.
    /// </summary>
    public List<string> quickMenuPlayerNames = new List<string>();

    private void Awake()
    {
        Instance = this;
        SteamMatchmaking.OnLobbyEntered += SteamMatchmaking_OnLobbyEntered;
        SteamMatchmaking.OnLobbyMemberJoined += SteamMatchmaking_OnLobbyMemberJoined;
    }

    private void OnDestroy()
    {
        SteamMatchmaking.OnLobbyEntered -= SteamMatchmaking_OnLobbyEntered;
        SteamMatchmaking.OnLobbyMemberJoined -= SteamMatchmaking_OnLobbyMemberJoined;
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Hosts a new lobby as the local user.
    /// </summary>
    public void StartHost(string lobbyName)
    {
        ulong lobbyId = SteamNetwork.CreateLobby(
            SteamNetwork.LocalUserId, 4, LobbyDistance.Close, ("name", lobbyName), ("vers", gameVersionNum.ToString()), ("tag", "none"));
        isHostingGame = true;
        currentLobby = new Lobby(lobbyId);
        steamIdsInLobby.Clear();
        steamIdsInLobby.Add(SteamNetwork.LocalUserId);
        quickMenuPlayerNames.Clear();
    }

    /// <summary>
    /// Entering a lobby is the start of joining that game.
    /// </summary>
    private void SteamMatchmaking_OnLobbyEntered(Lobby lobby)
    {
        currentLobby = lobby;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SteamMatchmaking_OnLobbyMemberJoined(Lobby lobby, Friend friend)
    {
        steamIdsInLobby.Add(friend.Id);
        quickMenuPlayerNames.Add(friend.Name);
    }
}

public class StartOfRound : Unity.Netcode.NetworkBehaviour
{
    public static StartOfRound Instance;
}
