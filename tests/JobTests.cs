using System.Collections.Generic;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static LobbyRework.Tests.TestHost;

namespace LobbyRework.Tests;

/// <summary>
/// One test per job of the plug-in, each driven from Plugin's start in the stand-in host.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The exact colour the test expects on a lobby's name once a friend has been seen in it.
    /// </summary>
    private static readonly Color FriendGreen = new Color(0.18f, 0.92f, 0.24f, 1f);

    [Fact]
    public void BackgroundRefreshQueriesEachIntervalAndAppendsNewLobbiesWithoutRebuilding()
    {
        using TestHost host = new TestHost();
        host.Lobby("First");
        host.Start(probes: false);
        RectTransform first = host.Row("First");
        int searchesBefore = SteamNetwork.Searches.Count;
        // Small 0.01 s frames let the refresh timer fire close to its interval, so the count of
        // new searches is checked within a range that allows for frame timing.
        host.Run(2f, 0.01f);

        Assert.InRange(SteamNetwork.Searches.Count - searchesBefore, 12, 17);
        // The latest search must ask for 100 results worldwide and filter on the same "vers" and
        // "tag" values that Lobby() gives every seeded lobby.
        LobbySearch search = SteamNetwork.Searches[^1];
        Assert.Equal(100, search.MaxResults);
        Assert.Equal(LobbyDistance.Worldwide, search.Distance);
        Assert.Equal("50", search.Filters["vers"]);
        Assert.Equal("none", search.Filters["tag"]);

        ulong added = host.Lobby("A lobby name that is longer than forty characters");
        host.Run(0.2f);
        // The shown name is expected to be cut to its first 40 characters, so the row is looked up
        // by that prefix.
        RectTransform appended = host.Row("A lobby name that is longer than forty characters".Substring(0, 40));
        Assert.Equal("LobbyReworkAppended_" + added, appended.name);
        // The row height is 42, so a row appended under the single "First" row sits at -42.
        Assert.Equal(-42f, appended.anchoredPosition.y);
        Assert.Equal("1 / 4", appended.GetComponent<LobbySlot>().playerCount.text);
        // The same object must still hold "First", which shows that the refresh appended rows
        // without rebuilding the list.
        Assert.True(first == host.Row("First"));
    }

    [Fact]
    public void InvalidLobbyIsRedWithJoinDisabledAndGetsItsRowBackWhenValidAgain()
    {
        using TestHost host = new TestHost();
        // The owner counts as a member, so with max 2 a single guest fills the lobby.
        ulong lobby = host.Lobby("Busy", max: 2);
        host.Start(probes: false);
        RectTransform row = host.Row("Busy");
        Color nameColor = row.GetComponent<LobbySlot>().LobbyName.color;
        Assert.True(JoinEnabled(row));

        ulong guest = host.User("Guest");
        SteamNetwork.JoinLobby(guest, lobby);
        host.Run(0.3f);
        Assert.True(Red(row));
        Assert.Equal("2 / 2", row.GetComponent<LobbySlot>().playerCount.text);

        SteamNetwork.LeaveLobby(guest, lobby);
        host.Run(0.3f);
        // Once the lobby has room again, the overlay must go, join must be enabled again and the
        // name colour set at the start must return.
        Assert.False(Shown(row, "LobbyReworkInvalidOverlay"));
        Assert.True(JoinEnabled(row));
        Assert.Equal(nameColor, row.GetComponent<LobbySlot>().LobbyName.color);
    }

    [Fact]
    public void LobbyInvalidForTheRemoveDelayIsDestroyedAndTheRowsBelowMoveUp()
    {
        using TestHost host = new TestHost();
        ulong top = host.Lobby("Top", max: 1);
        ulong below = host.Lobby("Below", max: 2);
        host.Start(probes: false);
        // "Top" has max 1, so its host alone fills it and it is invalid from the start. It
        // survives 29 s but is gone by about 30.6 s, counting the 0.1 s of Start.
        host.Run(29f);
        Assert.NotNull(host.Row("Top"));

        host.Run(1.5f);
        Assert.Null(host.Row("Top"));
        // "Below" moves up from -42 to 0 when the row above is destroyed.
        Assert.Equal(0f, host.Row("Below").anchoredPosition.y);
        // The blank text stays empty while any row is left.
        Assert.Equal("", host.Manager.serverListBlankText.text);

        SteamNetwork.JoinLobby(host.User("Guest"), below);
        // "Below" becomes full here and is removed after the same delay, leaving no rows, so the
        // empty-list message appears.
        host.Run(31f);
        Assert.Empty(host.Rows());
        Assert.Equal("No servers have been found", host.Manager.serverListBlankText.text);
    }

    [Fact]
    public void GameListIsTakenInKeepingKnownRejectionsAndTheGameRowOverAnAppendedDuplicate()
    {
        using TestHost host = new TestHost();
        ulong busy = host.Lobby("Busy", max: 2);
        host.Start(probes: false);
        ulong guest = host.User("Guest");
        SteamNetwork.JoinLobby(guest, busy);
        ulong late = host.Lobby("Late");
        host.Run(0.2f);
        Assert.True(Red(host.Row("Busy")));
        Assert.Equal("LobbyReworkAppended_" + late, host.Row("Late").name);

        // The game hands over its list while it is still refreshing, so no background query runs.
        SteamNetwork.LeaveLobby(guest, busy);
        // Although the guest has left, the row must stay red, because the rejection already known
        // for this lobby is kept when the game's list is taken in.
        host.Menu.NetworkManager.waitingForLobbyDataRefresh = true;
        host.Manager.loadLobbyListAndFilter(new[] { new Lobby(busy), new Lobby(late) });
        host.Run(0.1f);

        Assert.True(Red(host.Row("Busy")));
        // "Late" is both in the game's list and appended; exactly one row must remain, and it must
        // not carry the appended name.
        Assert.Single(host.Rows(), row => row.GetComponent<LobbySlot>().LobbyName.text == "Late");
        Assert.DoesNotContain(host.Rows(), row => row.name.StartsWith("LobbyReworkAppended_"));
    }

    [Fact]
    public void ReloadWithSearchTextRefreshesInsteadOfSendingTheTextToSteam()
    {
        using TestHost host = new TestHost();
        host.Start(probes: false);
        host.Type("alpha");
        // The search text must not reach Steam as the "tag" filter. A lobby created afterwards is
        // found by the normal refresh and then shown only if it matches the text.
        host.Manager.LoadServerList();

        Assert.Equal("Loading server list...", host.Manager.serverListBlankText.text);
        Assert.DoesNotContain(SteamNetwork.Searches, search => search.Filters["tag"] == "alpha");
        host.Lobby("alpha base");
        host.Run(0.2f);
        Assert.Equal(new[] { "alpha base" }, host.VisibleNames());
    }

    [Fact]
    public void HostNameShowsAPlaceholderUntilTheProbeThenTheRequestedPersona()
    {
        using TestHost host = new TestHost();
        host.Lobby("First");
        host.Lobby("Second", host.User("Bob"));
        // This owner id is never added as a user, so no persona exists for it and the label falls
        // back to "Unknown".
        host.Lobby("Third", 76561199999999999);
        host.Start();
        Assert.Equal("Host: Unavailable", Label(host.Row("Second"), "LobbyReworkHostName"));

        // There are three seeded lobbies, so three probe joins happen before every host name is
        // known.
        host.WaitForProbes(3);
        Assert.Equal("Host: Bob", Label(host.Row("Second"), "LobbyReworkHostName"));
        Assert.Equal("Host: Unknown", Label(host.Row("Third"), "LobbyReworkHostName"));
        Assert.Equal("Host: First host", Label(host.Row("First"), "LobbyReworkHostName"));
    }

    [Fact]
    public void ProbeJoinsWithPresenceSetAndTheGameHandlersOffThenPutsThemBack()
    {
        using TestHost host = new TestHost();
        ulong lobby = host.Lobby("Probed");
        host.Start();

        // During the probe, the local user has joined once and raises the lobby's count from 1 to
        // 2. The game's own join handler is off, so the game's currentLobby stays null.
        Assert.Equal(new[] { lobby }, SteamNetwork.JoinAttempts);
        Assert.Equal("1", SteamNetwork.GetRichPresence(Me, "lobbyfilter_probe"));
        Assert.Equal(lobby.ToString(), SteamNetwork.GetRichPresence(Me, "lobbyfilter_probe_lobby"));
        Assert.Equal(2, new Lobby(lobby).MemberCount);
        Assert.Null(host.Menu.NetworkManager.currentLobby);

        host.WaitForProbes(1);
        Assert.Null(SteamNetwork.GetRichPresence(Me, "lobbyfilter_probe"));
        Assert.Null(SteamNetwork.GetRichPresence(Me, "lobbyfilter_probe_lobby"));
        // After the probe leaves, the count returns to 1, and a real join reaches the game's
        // handler again.
        Assert.Equal(1, new Lobby(lobby).MemberCount);
        new Lobby(lobby).Join();
        Assert.Equal(lobby, host.Menu.NetworkManager.currentLobby.Value.Id.Value);
    }

    [Fact]
    public void FriendsSeenForAMomentAreListedSortedAndColourTheRowGreen()
    {
        using TestHost host = new TestHost();
        ulong lobby = host.Lobby("Party");
        SteamNetwork.JoinLobby(host.User("zed", Relationship.Friend), lobby);
        SteamNetwork.JoinLobby(host.User("Amy", Relationship.Friend), lobby);
        host.Start(probes: false);
        RectTransform row = host.Row("Party");
        // At 0.6 s of run time (0.1 s from Start plus 0.5 s) no friend is listed yet. At 1.2 s
        // both friends are listed, with "Amy" before "zed".
        host.Run(0.5f);
        Assert.Null(Label(row, "LobbyReworkFriends"));

        host.Run(0.6f);
        Assert.Equal("Friends: Amy, zed", Label(row, "LobbyReworkFriends"));
        Assert.True(Shown(row, "LobbyReworkFriendOverlay"));
        Assert.Equal(FriendGreen, row.GetComponent<LobbySlot>().LobbyName.color);
        Assert.True(JoinEnabled(row));
    }

    [Fact]
    public void LobbyOfABlockedHostStaysRedWithJoinDisabledAndIsNeverRemoved()
    {
        using TestHost host = new TestHost();
        // The host is marked Ignored, so the row is red and join is disabled even after the probe
        // has named the host.
        ulong lobby = host.Lobby("Troll", host.User("Mallory", Relationship.Ignored));
        host.Start();
        host.WaitForProbes(1);
        RectTransform row = host.Row("Troll");
        Assert.True(Red(row));
        Assert.Equal("Host: Mallory", Label(row, "LobbyReworkHostName"));

        SteamNetwork.CloseLobby(lobby);
        // Even a closed lobby is kept through 60 s, well past the 30 s removal seen for other
        // invalid lobbies.
        host.Run(60f);
        Assert.True(row == host.Row("Troll") && row.gameObject.activeSelf);
    }

    [Fact]
    public void InspectIconListsMembersHostFirstWithSteamProfileButtons()
    {
        using TestHost host = new TestHost();
        ulong zoe = host.User("Zoe", Relationship.Friend);
        ulong lobby = host.Lobby("Inspect me", zoe);
        ulong stranger = host.User("Stranger");
        SteamNetwork.JoinLobby(stranger, lobby);
        host.Lobby("Waiting");
        host.Start();

        GameObject waitingIcon = host.Row("Waiting").Find("LobbyReworkInspectIcon").gameObject;
        PointerInput.Enter(waitingIcon);
        // "Waiting" has not been probed yet, so its tooltip shows the waiting text before
        // WaitForProbes lets both probes finish.
        Assert.Contains("WAITING FOR PROBE...", Tooltip(host.Row("Waiting")));
        PointerInput.Exit(waitingIcon);
        host.WaitForProbes(2);

        RectTransform row = host.Row("Inspect me");
        GameObject icon = row.Find("LobbyReworkInspectIcon").gameObject;
        PointerInput.Enter(icon);
        // Rich-text tags are stripped and each line trimmed before comparing. The local user has
        // left by now, so only the host and the stranger are counted, and the stranger is expected
        // by Steam ID, not by name.
        string[] lines = Tooltip(row).Split('\n').Select(line => System.Text.RegularExpressions.Regex.Replace(line, "<[^>]+>", "").Trim()).ToArray();
        Assert.Equal(new[] { "> MEMBERS [2]", "> Zoe  [HOST]", "> Steam " + stranger }, lines);

        Transform tooltip = row.Find("LobbyReworkInspectTooltip");
        Button[] buttons = tooltip.GetComponentsInChildren<Button>();
        Assert.Equal(2, buttons.Length);
        PointerInput.Click(buttons[0].gameObject);
        Assert.Equal(new[] { zoe }, SteamNetwork.OverlayRequests);
        // With the overlay disabled, the profile button is expected to fall back to writing the
        // profile URL to the console, which TestHost captures in Output.
        SteamNetwork.OverlayEnabled = false;
        PointerInput.Click(buttons[1].gameObject);
        Assert.Contains("Open URL: https://steamcommunity.com/profiles/" + stranger, host.Output);

        PointerInput.Exit(icon);
        // Moving the pointer from the icon onto the tooltip keeps the tooltip open; leaving the
        // tooltip hides it.
        PointerInput.Enter(tooltip.gameObject);
        host.Run(0.1f);
        Assert.True(tooltip.gameObject.activeSelf);
        PointerInput.Exit(tooltip.gameObject);
        host.Run(0.1f);
        Assert.False(tooltip.gameObject.activeSelf);
    }

    [Fact]
    public void SearchHidesNonMatchingNamesAndStacksTheRestFromTheTop()
    {
        using TestHost host = new TestHost();
        host.Lobby("Beta");
        host.Lobby("Alpha one");
        host.Lobby("Gamma");
        host.Lobby("ALPHA two");
        host.Start(probes: false);
        TMP_InputField search = host.Manager.serverTagInputField;
        Assert.Equal("Search servers...", ((TMP_Text)search.placeholder).text);

        // The match ignores case and trailing spaces, and the matching rows are restacked at 0 and
        // -42 in list order.
        host.Type("alpha  ");
        host.Run(0.1f);
        Assert.Equal(new[] { "Alpha one", "ALPHA two" }, host.VisibleNames());
        Assert.Equal(0f, host.Row("Alpha one").anchoredPosition.y);
        Assert.Equal(-42f, host.Row("ALPHA two").anchoredPosition.y);

        host.Type("a name longer than the game's limit");
        // The whole text must be kept, so the field's character limit must not cut it.
        Assert.Equal("a name longer than the game's limit", search.text);
        host.Run(0.5f);
        Assert.Empty(host.VisibleNames());
        // At 0.5 s after typing the blank text is still empty; by 0.9 s the empty-list message has
        // appeared.
        Assert.Equal("", host.Manager.serverListBlankText.text);
        host.Run(0.4f);
        Assert.Equal("No servers have been found", host.Manager.serverListBlankText.text);

        host.Type("");
        host.Run(0.1f);
        Assert.Equal(4, host.VisibleNames().Count);
    }

    [Fact]
    public void ShowMenuReplacesRefreshAndFiltersByTheCheckedTypes()
    {
        using TestHost host = new TestHost();
        ulong party = host.Lobby("Party");
        SteamNetwork.JoinLobby(host.User("Amy", Relationship.Friend), party);
        host.Lobby("Full", max: 1);
        host.Lobby("Open");
        host.Start(probes: false);
        // The panel that holds the search field also holds the buttons and toggles that the
        // plug-in replaces or removes.
        Transform panel = host.Manager.serverTagInputField.transform.parent;
        Assert.Null(panel.Find("RefreshButton"));
        TMP_Dropdown show = panel.Find("LobbyReworkShowDropdown").GetComponent<TMP_Dropdown>();
        Assert.Equal(-14.5f, ((RectTransform)show.transform).anchoredPosition.x);
        Assert.Equal("Show: All", show.captionText.text);

        PointerInput.Click(show.gameObject);
        // Running 1.1 s lets the friend in "Party" be seen; the earlier friend test shows that 0.6
        // s is not enough.
        host.Run(1.1f);
        ClickItem(show, 2);
        // The popup must stay open after a choice, so several types can be checked in turn.
        Assert.True(show.IsExpanded);
        Assert.Equal("Show: Friends", show.captionText.text);
        // Only the third item's check mark is shown. These marks are the
        // "LobbyReworkSelectionCheck" children that Checks reads.
        Assert.Equal(new[] { false, false, true, false, false, false }, Checks(show));
        Assert.Equal(new[] { "Party" }, host.VisibleNames());

        // Checking item 4 as well adds "Full" to the visible rows, and the caption switches to a
        // count of selected types.
        ClickItem(show, 4);
        Assert.Equal("Show: 2 selected", show.captionText.text);
        Assert.Equal(new[] { "Party", "Full" }, host.VisibleNames());
    }

    [Fact]
    public void HideTagsHidesNamesWithAnySearchTagAndFollowsSettingChanges()
    {
        using TestHost host = new TestHost();
        host.Lobby("Modded run");
        host.Lobby("Plain");
        host.Lobby("vc chill");
        host.Start(probes: false);
        Plugin.SearchTags.Value = "MODDED";
        TMP_Dropdown show = host.Manager.serverTagInputField.transform.parent.Find("LobbyReworkShowDropdown").GetComponent<TMP_Dropdown>();
        PointerInput.Click(show.gameObject);
        host.Run(0.1f);
        ClickItem(show, 5);
        Assert.Equal("Show: All + Hide", show.captionText.text);
        Assert.Equal(new[] { "Plain", "vc chill" }, host.VisibleNames());

        // Tags can be split by ";" and by newlines and are matched regardless of case. No frames
        // run before the check, so a setting change must refilter at once.
        Plugin.SearchTags.Value = "modded;\nVC";
        Assert.Equal(new[] { "Plain" }, host.VisibleNames());
    }

    [Fact]
    public void CompatibilityTogglesAreRemovedWithTheirSettingsForcedOn()
    {
        using (TestHost host = new TestHost())
        {
            host.Start(probes: false);
            Transform panel = host.Manager.serverTagInputField.transform.parent;
            Assert.Null(panel.Find("ToggleChallengeSort"));
            Assert.Null(panel.Find("ToggleMods"));
            // With their toggles gone, both settings must be on.
            Assert.True(host.Manager.sortWithChallengeMoons);
            Assert.True(host.Manager.censorDetectedModLobbies);
        }

        // With no list panel to be found, the mods label's walk must not take the menu's root instead.
        using TestHost other = new TestHost();
        other.Start(openBrowser: false, probes: false);
        Transform otherPanel = other.Manager.serverTagInputField.transform.parent;
        // The renamed panel and the destroyed toggle are set up before the browser opens; after it
        // opens, the manager and the mods toggle must both survive.
        otherPanel.name = "Panel";
        UnityEngine.Object.Destroy(otherPanel.Find("ToggleChallengeSort").gameObject);
        other.Menu.OpenLobbyBrowser();
        other.Run(1f);
        Assert.True(other.Manager != null);
        Assert.True(otherPanel.Find("ToggleMods") != null);
    }

    [Fact]
    public void WheelMovesTheListByTheStepWithinItsEnds()
    {
        using TestHost host = new TestHost();
        for (int i = 0; i < 15; i++)
        {
            host.Lobby("Lobby " + i);
        }

        host.Start(probes: false);
        ScrollRect scroll = host.Menu.ListScroll;
        // Scrolling up at the top keeps the content at 0. One notch down moves it by the default
        // step of 8.
        PointerInput.Scroll(scroll.gameObject, 1f);
        Assert.Equal(0f, scroll.content.anchoredPosition.y);
        PointerInput.Scroll(scroll.gameObject, -1f);
        Assert.Equal(8f, scroll.content.anchoredPosition.y);

        Plugin.LobbyScrollStep.Value = 100f;
        // Thirty notches of 100 would overshoot, so the content stops at the bottom end: 15 × 42 −
        // 2 − 420 = 208.
        for (int i = 0; i < 10; i++)
        {
            PointerInput.Scroll(scroll.gameObject, -3f);
        }

        Assert.Equal((15 * 42f) - 2f - 420f, scroll.content.anchoredPosition.y);
    }

    [Fact]
    public void NonLatinNamesGetAUnicodeFallbackFont()
    {
        using TestHost host = new TestHost();
        host.Lobby("東京の夜");
        host.Start(probes: false);
        TMP_FontAsset font = host.Row("東京の夜").GetComponent<LobbySlot>().LobbyName.font;
        // The name's own font lacks the character, and one of its fallback fonts must have it.
        Assert.False(font.HasCharacter('東'));
        Assert.Contains(font.fallbackFontAssetTable, fallback => fallback.HasCharacter('東'));
    }

    [Fact]
    public void HostingKeepsSteamIdsCompleteAndSkipsTheNameSlotUpdate()
    {
        using TestHost host = new TestHost();
        host.Start(probes: false);
        GameNetworkManager network = host.Menu.NetworkManager;
        network.StartHost("My game");
        ulong guest = host.User("Guest");
        SteamNetwork.JoinLobby(guest, network.currentLobby.Value.Id);

        // While the local user hosts, both member ids must be kept whole, and no player name slot
        // is filled.
        Assert.Equal(new ulong[] { Me, guest }, network.steamIdsInLobby.Select(id => id.Value));
        Assert.Empty(network.quickMenuPlayerNames);
    }

    [Fact]
    public void QuitClearsProbePresenceRestoresHandlersAndForgetsEverything()
    {
        // No using block here, because the plug-in is destroyed mid-test to act as quit, and
        // Dispose runs only at the end.
        TestHost host = new TestHost();
        ulong lobby = host.Lobby("東京");
        host.Start();
        Assert.Equal("1", SteamNetwork.GetRichPresence(Me, "lobbyfilter_probe"));
        TMP_FontAsset fallback = host.Row("東京").GetComponent<LobbySlot>().LobbyName.font.fallbackFontAssetTable[0];
        Sprite icon = host.Row("東京").Find("LobbyReworkInspectIcon").GetComponent<Image>().sprite;

        Object.Destroy(host.PluginObject);

        Assert.Null(SteamNetwork.GetRichPresence(Me, "lobbyfilter_probe"));
        // The fallback font and the inspect icon sprite are both expected to compare as null once
        // the plug-in is gone.
        Assert.True(fallback == null && icon == null);
        Assert.Contains("UNAVAILABLE", StableLobbyManager.GetLobbyInspectText(lobby));
        // The probe's membership is still recorded, so the test leaves the lobby itself before
        // checking that a real join reaches the game's restored handler.
        SteamNetwork.LeaveLobby(Me, lobby);
        new Lobby(lobby).Join();
        Assert.Equal(lobby, host.Menu.NetworkManager.currentLobby.Value.Id.Value);
        host.Dispose();
    }

    internal static string Tooltip(Transform row)
    {
        Transform tooltip = row.Find("LobbyReworkInspectTooltip");
        // Fails the test if the tooltip is not open, so callers must hover first.
        Assert.True(tooltip.gameObject.activeSelf);
        return tooltip.Find("LobbyReworkInspectTooltipText").GetComponent<TMP_Text>().text;
    }

    internal static void ClickItem(TMP_Dropdown dropdown, int index)
    {
        Transform list = dropdown.transform.Find("Dropdown List");
        // Clicking the item's object reaches its Toggle, which handles the click.
        PointerInput.Click(list.GetChild(index).gameObject);
    }

    internal static bool[] Checks(TMP_Dropdown dropdown)
    {
        Transform list = dropdown.transform.Find("Dropdown List");
        List<bool> checks = new List<bool>();
        for (int i = 0; i < list.childCount; i++)
        {
            checks.Add(list.GetChild(i).Find("LobbyReworkSelectionCheck").gameObject.activeSelf);
        }

        return checks.ToArray();
    }
}
