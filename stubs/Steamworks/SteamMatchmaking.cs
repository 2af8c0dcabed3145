// Stand-in for the Steamworks API (Facepunch.Steamworks): an in-memory Steam network for the plug-in's host; not the real library.

using System;
using Steamworks.Data;

namespace Steamworks;

public static class SteamMatchmaking
{
    public static event Action<Lobby> OnLobbyEntered;

    public static event Action<Lobby, Friend> OnLobbyMemberJoined;

    /// <summary>A new, empty lobby query on every get.</summary>
    public static LobbyQuery LobbyList
    {
        get { return new LobbyQuery(); }
    }

    internal static void RaiseLobbyEntered(Lobby lobby)
    {
        OnLobbyEntered?.Invoke(lobby);
    }

    internal static void RaiseLobbyMemberJoined(Lobby lobby, Friend member)
    {
        OnLobbyMemberJoined?.Invoke(lobby, member);
    }

    internal static void ClearEvents()
    {
        OnLobbyEntered = null;
        OnLobbyMemberJoined = null;
    }
}
