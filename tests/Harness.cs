using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LobbyRework;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LobbyRework.Tests;

/// <summary>
/// The stand-in host for one test: Steam with the local user, the plug-in loaded as BepInEx loads it, the
/// game's menu; disposing destroys the plug-in, as at quit, and resets the stand-ins.
/// </summary>
internal sealed class TestHost : IDisposable
{
    public const ulong Me = 76561190000000001;
    private static ulong nextUserId = Me + 1;
    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter previousOutput = Console.Out;

    public TestHost()
    {
        EngineLoop.Reset();
        SteamNetwork.Reset(Me, "You");
        Console.SetOut(output);
    }

    public GameObject PluginObject { get; private set; }
    public MenuScene Menu { get; private set; }
    public SteamLobbyManager Manager => Menu.LobbyManager;
    public string Output => output.ToString();

    public ulong User(string name, Relationship relationship = Relationship.None)
    {
        ulong id = nextUserId++;
        SteamNetwork.AddUser(id, name, relationship);
        return id;
    }

    public ulong Lobby(string name, ulong owner = 0, int max = 4, string version = "50")
    {
        return SteamNetwork.CreateLobby(owner == 0 ? User(name + " host") : owner, max, LobbyDistance.Close,
            ("name", name), ("vers", version), ("tag", "none"));
    }

    /// <summary>
    /// Loads the plug-in, then the menu; opening the browser runs the game's LoadServerList. Probes never
    /// run while the user hosts, so tests that are not about probes pretend to host and run fast.
    /// </summary>
    public TestHost Start(bool openBrowser = true, bool probes = true)
    {
        PluginObject = new GameObject("BepInEx_Manager");
        PluginObject.AddComponent<Plugin>();
        Menu = MenuScene.Load();
        Menu.NetworkManager.isHostingGame = !probes;
        if (openBrowser)
        {
            Menu.OpenLobbyBrowser();
        }

        Run(0.1f);
        return this;
    }

    public void Type(string text)
    {
        Manager.serverTagInputField.text = text;
    }

    public void Run(float seconds, float frame = 0.05f) => EngineLoop.Run(seconds, frame);

    /// <summary>
    /// Runs real-time frames until the condition holds; probes linger a second of real time.
    /// </summary>
    public void RunUntil(Func<bool> condition, float maxSeconds = 8f)
    {
        for (float waited = 0f; !condition(); waited += 0.02f)
        {
            Assert.True(waited < maxSeconds, "condition not met in time");
            Thread.Sleep(20);
            EngineLoop.Step(0.02f);
        }
    }

    /// <summary>
    /// Waits until the local user has tried to join count lobbies and the last probe has left.
    /// </summary>
    public void WaitForProbes(int count)
    {
        RunUntil(() => SteamNetwork.JoinAttempts.Count >= count &&
            SteamNetwork.GetRichPresence(Me, "lobbyfilter_probe") == null);
        Run(0.3f);
    }

    public List<RectTransform> Rows()
    {
        List<RectTransform> rows = new List<RectTransform>();
        foreach (LobbySlot slot in Manager.levelListContainer.GetComponentsInChildren<LobbySlot>(true))
        {
            rows.Add((RectTransform)slot.transform);
        }

        rows.Sort((a, b) => b.anchoredPosition.y.CompareTo(a.anchoredPosition.y));
        return rows;
    }

    public RectTransform Row(string lobbyName)
    {
        return Rows().Find(row => row.GetComponent<LobbySlot>().LobbyName.text == lobbyName);
    }

    public List<string> VisibleNames()
    {
        return Rows().FindAll(row => row.gameObject.activeSelf)
            .ConvertAll(row => row.GetComponent<LobbySlot>().LobbyName.text);
    }

    public static string Label(Transform row, string name)
    {
        Transform child = row.Find(name);
        return child == null || !child.gameObject.activeSelf ? null : child.GetComponent<TMP_Text>().text;
    }

    public static bool Shown(Transform row, string name)
    {
        Transform child = row.Find(name);
        return child != null && child.gameObject.activeSelf;
    }

    public static bool JoinEnabled(Transform row) => row.Find("JoinButton").GetComponent<Button>().interactable;

    public static bool Red(Transform row) => Shown(row, "LobbyReworkInvalidOverlay") && !JoinEnabled(row);

    public void Dispose()
    {
        if (PluginObject != null)
        {
            UnityEngine.Object.Destroy(PluginObject);
        }

        EngineLoop.Reset();
        Console.SetOut(previousOutput);
    }
}
