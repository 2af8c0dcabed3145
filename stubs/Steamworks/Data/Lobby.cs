// Stand-in for the Steamworks API (Facepunch.Steamworks): an in-memory Steam network for the plug-in's host; not the real library.

using System.Collections.Generic;
using System.Threading.Tasks;

namespace Steamworks.Data;

/// <summary>A handle to a lobby; every member reads the network live.</summary>
public struct Lobby
{
    public SteamId Id;

    public Lobby(SteamId id)
    {
        Id = id;
    }

    public int MemberCount
    {
        get
        {
            LobbyRecord lobby = SteamNetwork.FindLobby(Id.Value);
            return lobby == null ? 0 : lobby.Members.Count;
        }
    }

    public int MaxMembers
    {
        get
        {
            LobbyRecord lobby = SteamNetwork.FindLobby(Id.Value);
            return lobby == null ? 0 : lobby.MaxMembers;
        }
    }

    /// <summary>The owner, visible only while the local user is a member; otherwise a Friend with id 0.</summary>
    public Friend Owner
    {
        get
        {
            LobbyRecord lobby = FindLobbyWithLocalMember();
            return lobby == null ? new Friend(0) : new Friend(lobby.OwnerId);
        }
    }

    /// <summary>The members in join order, visible only while the local user is a member.</summary>
    public IEnumerable<Friend> Members
    {
        get
        {
            List<Friend> members = new List<Friend>();
            LobbyRecord lobby = FindLobbyWithLocalMember();
            if (lobby != null)
            {
                foreach (ulong member in lobby.Members)
                {
                    members.Add(new Friend(member));
                }
            }

            return members;
        }
    }

    public string GetData(string key)
    {
        LobbyRecord lobby = SteamNetwork.FindLobby(Id.Value);
        return lobby == null ? "" : lobby.GetData(key);
    }

    public bool Refresh()
    {
        return SteamNetwork.FindLobby(Id.Value) != null;
    }

    public Task<RoomEnter> Join()
    {
        SteamNetwork.RecordJoinAttempt(Id.Value);
        LobbyRecord lobby = SteamNetwork.FindLobby(Id.Value);
        if (lobby == null)
        {
            return Task.FromResult(RoomEnter.DoesntExist);
        }

        if (!lobby.Joinable)
        {
            return Task.FromResult(RoomEnter.NotAllowed);
        }

        if (lobby.Members.Count >= lobby.MaxMembers && !lobby.Members.Contains(SteamNetwork.LocalUserId))
        {
            return Task.FromResult(RoomEnter.Full);
        }

        SteamNetwork.JoinLobby(SteamNetwork.LocalUserId, Id.Value);
        SteamMatchmaking.RaiseLobbyEntered(this);
        return Task.FromResult(RoomEnter.Success);
    }

    public void Leave()
    {
        SteamNetwork.LeaveLobby(SteamNetwork.LocalUserId, Id.Value);
    }

    public override string ToString()
    {
        return Id.ToString();
    }

    private LobbyRecord FindLobbyWithLocalMember()
    {
        LobbyRecord lobby = SteamNetwork.FindLobby(Id.Value);
        if (lobby == null || !lobby.Members.Contains(SteamNetwork.LocalUserId))
        {
            return null;
        }

        return lobby;
    }
}
