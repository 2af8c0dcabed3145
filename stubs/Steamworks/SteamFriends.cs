// Stand-in for the Steamworks API (Facepunch.Steamworks): an in-memory Steam network for the plug-in's host; not the real library.

using System;
using System.Collections.Generic;

namespace Steamworks;

public static class SteamFriends
{
    public static IEnumerable<Friend> GetFriends()
    {
        List<Friend> friends = new List<Friend>();
        foreach (UserRecord user in SteamNetwork.UsersInOrder)
        {
            Friend friend = new Friend(user.Id);
            if (friend.Relationship == Relationship.Friend)
            {
                friends.Add(friend);
            }
        }

        return friends;
    }

    public static IEnumerable<Friend> GetBlocked()
    {
        List<Friend> blocked = new List<Friend>();
        foreach (UserRecord user in SteamNetwork.UsersInOrder)
        {
            Friend friend = new Friend(user.Id);
            Relationship relationship = friend.Relationship;
            if (relationship == Relationship.Blocked
                || relationship == Relationship.Ignored
                || relationship == Relationship.IgnoredFriend)
            {
                blocked.Add(friend);
            }
        }

        return blocked;
    }

    public static bool SetRichPresence(string key, string value)
    {
        SteamNetwork.SetRichPresence(SteamNetwork.LocalUserId, key, value);
        return true;
    }

    public static void OpenUserOverlay(SteamId id, string type)
    {
        if (!SteamNetwork.OverlayEnabled)
        {
            // Throws when OverlayEnabled is false. Steamworks raises no exception for a disabled
            // overlay; it simply shows nothing.
            throw new InvalidOperationException("Steam overlay is not available");
        }

        SteamNetwork.RecordOverlayRequest(id.Value);
        Console.WriteLine("Steam overlay: " + type + " " + id);
    }
}
