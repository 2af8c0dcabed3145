// The stand-in host's part of a game start: Steam with a few lobbies, the plug-in loaded as BepInEx loads
// it, the game's menu with the lobby browser open, a few seconds of frames, then the rows as the screen
// shows them, and quit.
using System;
using System.Collections.Generic;
using LobbyRework;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The local user. Reset clears every user, lobby and record of the network, then registers this id
// as the local user.
const ulong Me = 76561190000000001;
SteamNetwork.Reset(Me, "You");
SteamNetwork.AddUser(76561190000000002, "Alice");
SteamNetwork.AddUser(76561190000000003, "Bob");
SteamNetwork.AddUser(76561190000000004, "Carol");
SteamNetwork.AddUser(76561190000000005, "Erin");
SteamNetwork.AddUser(76561190000000006, "Frank", Relationship.Friend);
SteamNetwork.AddUser(76561190000000007, "Mallory", Relationship.Ignored);
SteamNetwork.AddUser(76561190000000008, "Yuki");

// Every lobby is created at Close distance with vers defaulting to "50" and tag "none".
// LoadServerList searches for vers equal to the game's version number, and for tag "none" while
// the search field is empty, so only lobbies carrying both values come back.
ulong Host(ulong owner, string name, int max, string version = "50")
{
    return SteamNetwork.CreateLobby(owner, max, LobbyDistance.Close, ("name", name), ("vers", version), ("tag", "none"));
}

Host(76561190000000002, "Alice's crew", 4);
// Max 2, with the owner plus Carol joining on the next line, so the row's count reads 2 / 2.
ulong full = Host(76561190000000003, "Full house", 2);
SteamNetwork.JoinLobby(76561190000000004, full);
ulong oldVersion = Host(76561190000000004, "Old version run", 4, "49");
ulong friends = Host(76561190000000005, "Erin and friends", 4);
// Frank, a friend, sits in a lobby whose host is not a friend.
SteamNetwork.JoinLobby(76561190000000006, friends);
Host(76561190000000007, "Mallory's lobby", 4);
// MenuScene's font holds only the printable ASCII characters, codes 32 to 126, which this name
// goes beyond.
Host(76561190000000008, "東京の夜 喵", 4);

// The plug-in is attached before the menu is built and the lobby browser opened.
GameObject bepInEx = new GameObject("BepInEx_Manager");
bepInEx.AddComponent<Plugin>();
MenuScene menu = MenuScene.Load();
menu.OpenLobbyBrowser();
// Plugin.Update, and with it StableLobbyManager.Tick, runs on the frames of this loop. The rows
// are read only after it returns.
EngineLoop.Run(7f, 0.05f, realTime: true);

Console.WriteLine();
Console.WriteLine("Lobby list:");
List<RectTransform> rows = new List<RectTransform>();
// The true argument also collects rows on inactive objects, which the output reports as hidden.
foreach (LobbySlot slot in menu.LobbyManager.levelListContainer.GetComponentsInChildren<LobbySlot>(true))
{
    rows.Add((RectTransform)slot.transform);
}

// Largest y first gives on-screen order from the top. The list lays rows downward, so y 0 comes
// before y -42.
rows.Sort((a, b) => b.anchoredPosition.y.CompareTo(a.anchoredPosition.y));
foreach (RectTransform row in rows)
{
    LobbySlot slot = row.GetComponent<LobbySlot>();
    // A shown invalid overlay is reported as red even when the friend overlay is shown as well.
    string overlay = IsShown(row, "LobbyReworkInvalidOverlay") ? "red" : IsShown(row, "LobbyReworkFriendOverlay") ? "green" : "none";
    Button join = row.Find("JoinButton").GetComponent<Button>();
    Console.WriteLine(
        $"  y={row.anchoredPosition.y,5:0} | {slot.LobbyName.text,-20} | {slot.playerCount.text,-5} | " +
        $"{Label(row, "LobbyReworkHostName"),-17} | {Label(row, "LobbyReworkFriends"),-15} | " +
        $"Join {(join.interactable ? "enabled " : "disabled")} | overlay {overlay,-5} | " +
        (row.gameObject.activeSelf ? "visible" : "hidden"));
}

Console.WriteLine($"Not listed (Steam searches this game's version only): lobby {oldVersion}, \"Old version run\", version 49");
Console.WriteLine($"Blank text: \"{menu.LobbyManager.serverListBlankText.text}\"");
// Destroying the plug-in's object runs Plugin.OnDestroy, which calls StableLobbyManager.Shutdown.
UnityEngine.Object.Destroy(bepInEx);

// A missing child counts as not shown. activeSelf reads only the child's own flag, not whether the
// row itself is active.
static bool IsShown(Transform row, string name)
{
    Transform child = row.Find(name);
    return child != null && child.gameObject.activeSelf;
}

// A missing or inactive label gives an empty string, so that column prints blank.
static string Label(Transform row, string name)
{
    Transform child = row.Find(name);
    return child == null || !child.gameObject.activeSelf ? "" : child.GetComponent<TMP_Text>().text;
}
