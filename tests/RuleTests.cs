/*
 * Each test builds a TestHost with fake Steam lobbies and users, starts the plugin, advances
 * simulated time with Run, and then checks log output, row colour, labels, tooltips and
 * SteamNetwork.JoinAttempts. Row and UI helpers such as Red, Label, Tooltip, ClickItem and Checks
 * come from the JobTests static import, and Me comes from TestHost. Plugin settings are changed
 * after Start so that their effect on the running jobs can be seen. The host is disposed by using,
 * except in the font test, which destroys the plugin object before disposing.
 */
using System.Linq;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static LobbyRework.Tests.JobTests;
using static LobbyRework.Tests.TestHost;

namespace LobbyRework.Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// The lobby is created with max 1, so it is full, yet the logged reason is the not-joinable
    /// one, so that check ranks first.
    /// </summary>
    [Fact]
    public void NotJoinableComesBeforeFullAndAReasonChangeKeepsTheRemovalCountdown()
    {
        using TestHost host = new TestHost();
        ulong lobby = host.Lobby("Crowded", max: 1);
        host.Start(probes: false);
        // Logging is switched on here because the "Marked lobby" line is read back from
        // host.Output.
        Plugin.EnableLogging.Value = true;
        host.Run(20f);
        SteamNetwork.SetLobbyData(lobby, "joinable", "false");
        host.Run(0.2f);
        Assert.Contains($"Marked lobby {lobby} invalid: Host has already landed / lobby not joinable", host.Output);

        // After the reason change, the row is still present 9.2 s later and gone 1.5 s after that,
        // which brackets the end of the removal countdown.
        host.Run(9f);
        Assert.NotNull(host.Row("Crowded"));
        host.Run(1.5f);
        Assert.Null(host.Row("Crowded"));
    }

    [Fact]
    public void GameListMarksNamelessAndOtherVersionLobbiesInvalidAtOnce()
    {
        using TestHost host = new TestHost();
        ulong old = host.Lobby("Old", version: "49");
        ulong nameless = host.Lobby("Nameless");
        // The name is blanked after creation, so this row is later found by the empty string.
        SteamNetwork.SetLobbyData(nameless, "name", "");
        host.Start(probes: false);
        // The game's own list-load entry point is called directly; both lobbies must be logged as
        // invalid "immediately" rather than after a later poll.
        host.Manager.loadLobbyListAndFilter(new[] { new Lobby(old), new Lobby(nameless) });
        host.Run(0.1f);

        Assert.Contains($"Marked visible lobby {old} invalid immediately: Wrong game version (49)", host.Output);
        Assert.Contains($"Marked visible lobby {nameless} invalid immediately: Lobby has no name", host.Output);
        Assert.True(Red(host.Row("Old")) && Red(host.Row("")));
    }

    [Fact]
    public void LobbyMissingFromResultsTurnsInvalidOnlyAfterFiveSeconds()
    {
        using TestHost host = new TestHost();
        // Closing this lobby drops it from the search results while "Stays" keeps the results
        // non-empty.
        ulong gone = host.Lobby("Gone");
        host.Lobby("Stays");
        host.Start(probes: false);
        SteamNetwork.CloseLobby(gone);
        // At 4.8 s the row is not yet red and at 5.2 s it is, bracketing the five-second grace
        // period.
        host.Run(4.8f);
        Assert.False(Red(host.Row("Gone")));
        host.Run(0.4f);
        Assert.True(Red(host.Row("Gone")));
    }

    [Fact]
    public void DefinitiveProbeFailureKeepsTheLobbyInvalidWithSteamsReason()
    {
        using TestHost host = new TestHost();
        host.Start();
        Plugin.EnableLogging.Value = true;
        ulong locked = host.Lobby("Locked");
        // The lobby is added after Start and locked, so the probe's join attempt fails with
        // Steam's own reason.
        SteamNetwork.SetLobbyJoinable(locked, false);
        host.Run(0.3f);

        // Exactly one join attempt is made, and it targets this lobby.
        Assert.Equal(new[] { locked }, SteamNetwork.JoinAttempts);
        Assert.Contains($"Steam probe confirmed lobby {locked} unjoinable: Steam reports lobby is not joinable.", host.Output);
        // Ten more seconds of polling do not clear the invalid state.
        host.Run(10f);
        Assert.True(Red(host.Row("Locked")));
    }

    [Fact]
    public void ProbeAndFriendScanLeaveOutTheLocalUserAndOtherProbingClients()
    {
        using TestHost host = new TestHost();
        ulong lobby = host.Lobby("Crew", host.User("Hostie", Relationship.Friend));
        ulong prober = host.User("Prober", Relationship.Friend);
        SteamNetwork.JoinLobby(prober, lobby);
        // The value is padded with spaces, and the client must still count as probing and be left
        // out.
        SteamNetwork.SetRichPresence(prober, "lobbyfilter_probe", " 1 ");
        SteamNetwork.SetRichPresence(prober, "lobbyfilter_probe_lobby", lobby.ToString());
        SteamNetwork.JoinLobby(host.User("Real", Relationship.Friend), lobby);
        host.Start();
        host.WaitForProbes(1);
        host.Run(1f);

        RectTransform row = host.Row("Crew");
        PointerInput.Enter(row.Find("LobbyReworkInspectIcon").gameObject);
        // Only Hostie and Real are counted; the prober and the local user are excluded.
        Assert.Contains("> MEMBERS [2]", Tooltip(row));
        Assert.DoesNotContain("Prober", Tooltip(row));
        Assert.DoesNotContain("You", Tooltip(row));
        Assert.Equal("Friends: Hostie, Real", Label(row, "LobbyReworkFriends"));
    }

    [Fact]
    public void FollowUpProbeThirtySecondsLaterKeepsTheProbeConfirmedHostAndNamesMembers()
    {
        using TestHost host = new TestHost();
        ulong first = host.User("First", Relationship.Friend);
        ulong lobby = host.Lobby("Handover", first);
        SteamNetwork.JoinLobby(host.User("Second", Relationship.Friend), lobby);
        ulong rita = host.User("Rita");
        SteamNetwork.JoinLobby(rita, lobby);
        host.Start();
        host.WaitForProbes(1);
        // The host name shown here comes from the first probe.
        Assert.Equal("Host: First", Label(host.Row("Handover"), "LobbyReworkHostName"));
        GameObject icon = host.Row("Handover").Find("LobbyReworkInspectIcon").gameObject;
        PointerInput.Enter(icon);
        // Rita is not a friend, so the first probe lists her by Steam id.
        Assert.Contains("> Steam " + rita, Tooltip(host.Row("Handover")));
        PointerInput.Exit(icon);

        // The confirmed host leaves, yet the label checked after the follow-up probe must still
        // name First.
        SteamNetwork.LeaveLobby(first, lobby);
        // At 27 s no follow-up has run yet; the second probe comes after about 30.5 s.
        host.Run(27f);
        Assert.Single(SteamNetwork.JoinAttempts);
        host.Run(3.5f);
        host.WaitForProbes(2);
        Assert.Equal("Host: First", Label(host.Row("Handover"), "LobbyReworkHostName"));
        PointerInput.Enter(icon);
        // After the follow-up probe, Rita is listed by name instead of by id.
        Assert.Contains("> Rita", Tooltip(host.Row("Handover")));
    }

    [Fact]
    public void HoveredInspectProbesAgainOnACountChangeUnlessExposureIsMinimized()
    {
        using TestHost host = new TestHost();
        ulong lobby = host.Lobby("Watched");
        host.Start();
        host.WaitForProbes(1);
        PointerInput.Enter(host.Row("Watched").Find("LobbyReworkInspectIcon").gameObject);
        // While the inspect icon is hovered, a change in the member count starts a second probe.
        SteamNetwork.JoinLobby(host.User("Guest"), lobby);
        host.WaitForProbes(2);
        Assert.Contains("> MEMBERS [2]", Tooltip(host.Row("Watched")));

        // With exposure minimized, another join and 31 s of waiting must leave the join attempts
        // at two.
        Plugin.MinimizeProbeExposure.Value = true;
        SteamNetwork.JoinLobby(host.User("Another"), lobby);
        host.Run(31f);
        Assert.Equal(2, SteamNetwork.JoinAttempts.Count);
    }

    [Fact]
    public void ProbesWaitWhileHostingInARoundOrWhileTheGameLoadsLobbies()
    {
        using TestHost host = new TestHost();
        ulong lobby = host.Lobby("Later");
        host.Start(probes: false);
        host.Run(1f);
        GameNetworkManager network = host.Menu.NetworkManager;
        // Each blocking state lasts one second: first a pending lobby-data refresh, then an active
        // StartOfRound instance.
        network.isHostingGame = false;
        network.waitingForLobbyDataRefresh = true;
        host.Run(1f);
        network.waitingForLobbyDataRefresh = false;
        StartOfRound.Instance = new GameObject("Round").AddComponent<StartOfRound>();
        host.Run(1f);
        Assert.Empty(SteamNetwork.JoinAttempts);

        // Once the round instance is cleared, a probe attempt follows within 0.3 s.
        StartOfRound.Instance = null;
        host.Run(0.3f);
        Assert.Equal(new[] { lobby }, SteamNetwork.JoinAttempts);
        host.WaitForProbes(1);
    }

    [Fact]
    public void ShowTypesExcludeJoinableAgainstUnjoinableAndAllKeepsHideTags()
    {
        using TestHost host = new TestHost();
        host.Lobby("Open");
        // With max 1 this lobby is full, which makes it the unjoinable one.
        host.Lobby("Full", max: 1);
        host.Start(probes: false);
        TMP_Dropdown show = host.Manager.serverTagInputField.transform.parent.Find("LobbyReworkShowDropdown").GetComponent<TMP_Dropdown>();
        PointerInput.Click(show.gameObject);
        host.Run(0.1f);

        ClickItem(show, 1);
        Assert.Equal("Show: Joinable", show.captionText.text);
        Assert.Equal(new[] { "Open" }, host.VisibleNames());
        // Choosing Unjoinable replaces Joinable rather than adding to it, so only "Full" is
        // visible.
        ClickItem(show, 4);
        Assert.Equal("Show: Unjoinable", show.captionText.text);
        Assert.Equal(new[] { "Full" }, host.VisibleNames());
        // Item 5 is added on top of Unjoinable, so the caption counts two selections.
        ClickItem(show, 5);
        Assert.Equal("Show: 2 selected", show.captionText.text);
        // Choosing All clears items 1 to 4 but keeps item 5 checked, which gives the "All + Hide"
        // caption.
        ClickItem(show, 0);
        Assert.Equal("Show: All + Hide", show.captionText.text);
        Assert.Equal(new[] { true, false, false, false, false, true }, Checks(show));
        Assert.Equal(new[] { "Open", "Full" }, host.VisibleNames());
    }

    [Fact]
    public void SettingsSwitchOffLabelsFriendColoursAndTheInspectIcon()
    {
        using TestHost host = new TestHost();
        ulong lobby = host.Lobby("Party");
        SteamNetwork.JoinLobby(host.User("Amy", Relationship.Friend), lobby);
        host.Start(probes: false);
        // The settings are switched off after Start, and the 1.2 s run lets the rows update to
        // match.
        Plugin.ShowHostName.Value = false;
        Plugin.FriendLobbies.Value = false;
        Plugin.ShowLobbyInfo.Value = false;
        host.Run(1.2f);

        RectTransform row = host.Row("Party");
        Assert.Null(Label(row, "LobbyReworkHostName"));
        Assert.Null(Label(row, "LobbyReworkFriends"));
        Assert.False(Shown(row, "LobbyReworkFriendOverlay"));
        Assert.Null(row.Find("LobbyReworkInspectIcon"));
    }

    [Fact]
    public void PollIntervalIsFlooredAtOneHundredthOfASecond()
    {
        using TestHost host = new TestHost();
        host.Lobby("Any");
        host.Start(probes: false);
        // A zero interval must be floored at 0.01 s; stepping 0.004 s for 0.5 s gives about 41
        // searches at the floor (one per third step), against 125 without it, so the range 20 to
        // 55 tells them apart.
        Plugin.PollInterval.Value = 0f;
        int before = SteamNetwork.Searches.Count;
        host.Run(0.5f, 0.004f);
        Assert.InRange(SteamNetwork.Searches.Count - before, 20, 55);
    }

    [Fact]
    public void MemberJoiningWhileNotHostingReachesTheGamesHandler()
    {
        using TestHost host = new TestHost();
        ulong lobby = host.Lobby("Theirs");
        host.Start(probes: false);
        host.Menu.NetworkManager.isHostingGame = false;
        // The local user joins first, so only the later Guest join must reach the game's handler.
        SteamNetwork.JoinLobby(Me, lobby);
        SteamNetwork.JoinLobby(host.User("Guest", Relationship.Friend), lobby);
        Assert.Equal(new[] { "Guest" }, host.Menu.NetworkManager.quickMenuPlayerNames);
    }

    [Fact]
    public void LoadedFontWithCjkIsUsedAsTheFallbackAndKeptAtQuit()
    {
        // The host is not in a using block, because the plugin object is destroyed before the host
        // is disposed.
        TestHost host = new TestHost();
        // The CJK font asset exists before the lobby row is built, so it can be picked up as the
        // fallback.
        TMP_FontAsset loaded = new TMP_FontAsset("CJK SDF", "東京喵");
        host.Lobby("東京");
        host.Start(probes: false);
        Assert.Same(loaded, host.Row("東京").GetComponent<LobbySlot>().LobbyName.font.fallbackFontAssetTable.Single());
        UnityEngine.Object.Destroy(host.PluginObject);
        // Unity's overloaded comparison shows that the font asset survives the plugin's teardown.
        Assert.True(loaded != null);
        host.Dispose();
    }
}
