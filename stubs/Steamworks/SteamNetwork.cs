// Stand-in for the Steamworks API (Facepunch.Steamworks): an in-memory Steam network for the plug-in's host; not the real library.

using System;
using System.Collections.Generic;
using System.Threading;
using Steamworks.Data;

namespace Steamworks;

/// <summary>Stand-in only: lets the host and tests drive the in-memory Steam network.</summary>
public static class SteamNetwork
{
    private const ulong FirstLobbyId = 109775240000000001UL;

    private static readonly Dictionary<ulong, UserRecord> users = new Dictionary<ulong, UserRecord>();
    private static readonly List<UserRecord> userOrder = new List<UserRecord>();
    /// <summary>Personas Steam has sent the local user: requested ones and those of its lobbies' members.</summary>
    private static readonly HashSet<ulong> sentPersonas = new HashSet<ulong>();
    private static readonly Dictionary<ulong, Dictionary<string, string>> richPresence = new Dictionary<ulong, Dictionary<string, string>>();
    private static readonly List<LobbyRecord> lobbies = new List<LobbyRecord>();
    private static readonly List<ulong> overlayRequests = new List<ulong>();
    private static readonly List<ulong> joinAttempts = new List<ulong>();
    private static readonly List<LobbySearch> searches = new List<LobbySearch>();
    private static ulong nextLobbyId = FirstLobbyId;

    public static ulong LocalUserId { get; private set; }

    public static bool OverlayEnabled { get; set; } = true;

    public static IReadOnlyList<ulong> OverlayRequests
    {
        get { return overlayRequests.AsReadOnly(); }
    }

    public static IReadOnlyList<ulong> JoinAttempts
    {
        get { return joinAttempts.AsReadOnly(); }
    }

    public static IReadOnlyList<LobbySearch> Searches
    {
        get { return searches.AsReadOnly(); }
    }

    public static void Reset(ulong localUserId, string localName)
    {
        users.Clear();
        userOrder.Clear();
        sentPersonas.Clear();
        richPresence.Clear();
        lobbies.Clear();
        overlayRequests.Clear();
        joinAttempts.Clear();
        searches.Clear();
        nextLobbyId = FirstLobbyId;
        SteamMatchmaking.ClearEvents();
        OverlayEnabled = true;
        LocalUserId = localUserId;
        AddUser(localUserId, localName);
    }

    public static void AddUser(ulong id, string name, Relationship relationship = Relationship.None)
    {
        if (users.TryGetValue(id, out UserRecord existing))
        {
            existing.Name = name;
            existing.Relationship = relationship;
            return;
        }

        UserRecord user = new UserRecord { Id = id, Name = name, Relationship = relationship };
        users.Add(id, user);
        userOrder.Add(user);
    }

    public static ulong CreateLobby(ulong ownerId, int maxMembers, LobbyDistance distance, params (string Key, string Value)[] data)
    {
        LobbyRecord lobby = new LobbyRecord
        {
            Id = nextLobbyId,
            OwnerId = ownerId,
            MaxMembers = maxMembers,
            Distance = distance,
            Joinable = true
        };
        nextLobbyId++;
        lobby.Members.Add(ownerId);
        if (data != null)
        {
            foreach ((string Key, string Value) entry in data)
            {
                SetData(lobby, entry.Key, entry.Value);
            }
        }

        lobbies.Add(lobby);
        return lobby.Id;
    }

    public static void JoinLobby(ulong userId, ulong lobbyId)
    {
        LobbyRecord lobby = RequireLobby(lobbyId);
        if (lobby.Members.Contains(userId))
        {
            return;
        }

        lobby.Members.Add(userId);
        if (userId == LocalUserId)
        {
            RevealPersonasLater(lobby.Members.ToArray());
        }
        else if (lobby.Members.Contains(LocalUserId))
        {
            RevealPersonasLater(new[] { userId });
            SteamMatchmaking.RaiseLobbyMemberJoined(new Lobby(lobbyId), new Friend(userId));
        }
    }

    public static void LeaveLobby(ulong userId, ulong lobbyId)
    {
        LobbyRecord lobby = FindLobby(lobbyId);
        if (lobby == null || !lobby.Members.Remove(userId))
        {
            return;
        }

        if (lobby.Members.Count == 0)
        {
            lobbies.Remove(lobby);
            return;
        }

        if (lobby.OwnerId == userId)
        {
            lobby.OwnerId = lobby.Members[0];
        }
    }

    public static void SetLobbyData(ulong lobbyId, string key, string value)
    {
        SetData(RequireLobby(lobbyId), key, value);
    }

    public static void SetLobbyJoinable(ulong lobbyId, bool joinable)
    {
        RequireLobby(lobbyId).Joinable = joinable;
    }

    public static void CloseLobby(ulong lobbyId)
    {
        LobbyRecord lobby = FindLobby(lobbyId);
        if (lobby != null)
        {
            lobbies.Remove(lobby);
        }
    }

    public static void SetRichPresence(ulong userId, string key, string value)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        if (string.IsNullOrEmpty(value))
        {
            if (richPresence.TryGetValue(userId, out Dictionary<string, string> existing))
            {
                existing.Remove(key);
            }

            return;
        }

        if (!richPresence.TryGetValue(userId, out Dictionary<string, string> values))
        {
            values = new Dictionary<string, string>();
            richPresence.Add(userId, values);
        }

        values[key] = value;
    }

    public static string GetRichPresence(ulong userId, string key)
    {
        if (key != null && richPresence.TryGetValue(userId, out Dictionary<string, string> values)
            && values.TryGetValue(key, out string value))
        {
            return value;
        }

        return null;
    }

    internal static UserRecord FindUser(ulong id)
    {
        users.TryGetValue(id, out UserRecord user);
        return user;
    }

    internal static IEnumerable<UserRecord> UsersInOrder
    {
        get { return userOrder; }
    }

    internal static bool IsPersonaKnown(ulong id)
    {
        UserRecord user = FindUser(id);
        if (user == null)
        {
            return false;
        }

        return id == LocalUserId
            || user.Relationship == Relationship.Friend
            || user.Relationship == Relationship.IgnoredFriend
            || sentPersonas.Contains(id);
    }

    internal static bool MarkPersonaRequested(ulong id)
    {
        if (FindUser(id) == null)
        {
            return false;
        }

        sentPersonas.Add(id);
        return true;
    }

    /// <summary>Open lobbies in creation order.</summary>
    internal static IEnumerable<LobbyRecord> OpenLobbies
    {
        get { return lobbies; }
    }

    internal static LobbyRecord FindLobby(ulong id)
    {
        foreach (LobbyRecord lobby in lobbies)
        {
            if (lobby.Id == id)
            {
                return lobby;
            }
        }

        return null;
    }

    internal static void RecordOverlayRequest(ulong id)
    {
        overlayRequests.Add(id);
    }

    internal static void RecordJoinAttempt(ulong lobbyId)
    {
        joinAttempts.Add(lobbyId);
    }

    internal static void RecordSearch(LobbySearch search)
    {
        searches.Add(search);
    }

    /// <summary>
    /// Steam sends the local user the personas of the members of a lobby it is in a moment after the
    /// enter or join, not with it: they become known on the next main-thread continuations.
    /// </summary>
    private static void RevealPersonasLater(ulong[] ids)
    {
        SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
        context.Post(_ => sentPersonas.UnionWith(ids), null);
    }

    private static LobbyRecord RequireLobby(ulong lobbyId)
    {
        LobbyRecord lobby = FindLobby(lobbyId);
        if (lobby == null)
        {
            throw new InvalidOperationException("Lobby " + lobbyId + " is closed or does not exist");
        }

        return lobby;
    }

    private static void SetData(LobbyRecord lobby, string key, string value)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        if (string.IsNullOrEmpty(value))
        {
            lobby.Data.Remove(key);
        }
        else
        {
            lobby.Data[key] = value;
        }
    }
}

internal sealed class UserRecord
{
    public ulong Id;
    public string Name;
    public Relationship Relationship;
}

internal sealed class LobbyRecord
{
    public ulong Id;
    public ulong OwnerId;
    public int MaxMembers;
    public LobbyDistance Distance;
    public bool Joinable;
    public readonly List<ulong> Members = new List<ulong>();
    public readonly Dictionary<string, string> Data = new Dictionary<string, string>();

    public string GetData(string key)
    {
        if (key != null && Data.TryGetValue(key, out string value))
        {
            return value;
        }

        return "";
    }
}
