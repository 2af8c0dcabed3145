/*
 * Starts the plugin with the browser closed, adds a second Plugin component, and checks that the
 * browser-detection log appears only after the browser opens. It also checks that PollInterval
 * defaults to 0.125 and that LoadServerList carries exactly one Harmony prefix.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LobbyRework.Tests;

public class StartTests
{
    [Fact]
    public void LoadingBindsSettingsPatchesOnceAndLogsWhenTheListShows()
    {
        using TestHost host = new TestHost().Start(openBrowser: false);
        // A second load must not add another patch.
        new GameObject("Second load").AddComponent<Plugin>();
        host.Run(0.5f);
        Assert.DoesNotContain("lobby browser detected", host.Output);

        host.Menu.OpenLobbyBrowser();
        host.Run(0.1f);

        Assert.Contains("[Info: LobbyRework] Steam lobby browser detected; background cache refresh active.", host.Output);
        Assert.Equal(0.125f, Plugin.PollInterval.Value);
        MethodInfo reload = AccessTools.Method(typeof(SteamLobbyManager), "LoadServerList");
        Assert.Single(Harmony.GetPatchInfo(reload).Prefixes);
    }
}
