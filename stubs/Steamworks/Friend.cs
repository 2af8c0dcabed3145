// Stand-in for the Steamworks API (Facepunch.Steamworks): an in-memory Steam network for the plug-in's host; not the real library.

using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks;

/// <summary>A Steam user as seen from the local user; every member is looked up live.</summary>
public struct Friend
{
    public SteamId Id;

    public Friend(SteamId id)
    {
        Id = id;
    }

    /// <summary>Where the user is playing: the lobby they are in.</summary>
    public struct FriendGameInfo
    {
        public Lobby? Lobby;
    }

    public string Name
    {
        get
        {
            if (Id.Value == 0)
            {
                return "";
            }

            if (!SteamNetwork.IsPersonaKnown(Id.Value))
            {
                return "[unknown]";
            }

            return SteamNetwork.FindUser(Id.Value).Name;
        }
    }

    public Relationship Relationship
    {
        get
        {
            if (IsMe)
            {
                return Relationship.None;
            }

            UserRecord user = SteamNetwork.FindUser(Id.Value);
            return user == null ? Relationship.None : user.Relationship;
        }
    }

    public bool IsFriend
    {
        get { return Relationship == Relationship.Friend; }
    }

    public bool IsMe
    {
        get { return Id.Value == SteamNetwork.LocalUserId; }
    }

    public FriendGameInfo? GameInfo
    {
        get
        {
            foreach (LobbyRecord lobby in SteamNetwork.OpenLobbies)
            {
                if (lobby.Members.Contains(Id.Value))
                {
                    return new FriendGameInfo { Lobby = new Lobby(lobby.Id) };
                }
            }

            return null;
        }
    }

    public string GetRichPresence(string key)
    {
        return SteamNetwork.GetRichPresence(Id.Value, key);
    }

    public Task<bool> RequestInfoAsync()
    {
        return Task.FromResult(SteamNetwork.MarkPersonaRequested(Id.Value));
    }

    public override string ToString()
    {
        return Name;
    }
}
