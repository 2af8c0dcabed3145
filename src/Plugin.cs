/*
 * Starts the mod when BepInEx creates this component. Awake keeps the logger, binds every setting,
 * subscribes to SearchTags changes and applies the patches last, so code reached from a patched
 * method already finds the config entries set. Each frame goes to StableLobbyManager.Tick, and the
 * component's teardown goes to StableLobbyManager.Shutdown. The settings and the logger are static
 * fields shared by the whole assembly, not per-instance state.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LobbyRework;

/// <summary>
/// The BepInEx entry point: binds the settings, applies the Harmony patches once per process and drives
/// StableLobbyManager from the engine's frames.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    internal const string PluginGuid = "LobbyRework";
    internal const string PluginName = "LobbyRework";
    internal const string PluginVersion = "1.0.0";

    /// <summary>
    /// Read across the assembly through these statics. Each stays null until Awake binds it, and a
    /// later Awake binds it again.
    /// </summary>
    internal static ConfigEntry<float> PollInterval;
    internal static ConfigEntry<float> LobbyScrollStep;
    internal static ConfigEntry<float> InvalidRemoveDelay;
    internal static ConfigEntry<bool> FriendLobbies;
    internal static ConfigEntry<bool> BlockedLobbies;
    internal static ConfigEntry<bool> ShowHostName;
    internal static ConfigEntry<bool> ShowLobbyInfo;
    internal static ConfigEntry<string> SearchTags;
    internal static ConfigEntry<bool> EnableLogging;
    internal static ConfigEntry<bool> MinimizeProbeExposure;

    private static ManualLogSource log;

    /// <summary>
    /// Reads false before Awake has bound the entry, so callers need no null check.
    /// </summary>
    internal static bool LoggingEnabled => EnableLogging != null && EnableLogging.Value;

    internal static bool MinimizeProbeExposureEnabled => MinimizeProbeExposure != null && MinimizeProbeExposure.Value;

    /// <summary>
    /// A message sent before Awake sets the logger is dropped without an error.
    /// </summary>
    internal static void LogInfo(string message)
    {
        log?.LogInfo(message);
    }

    internal static void LogWarning(string message)
    {
        log?.LogWarning(message);
    }

    private void Awake()
    {
        log = Logger;
        // A default applies when the config file lacks the key. No acceptable-value range is
        // passed to Bind, so the ranges in the descriptions are text only, and readers get the
        // file's value as written.
        PollInterval = Config.Bind("General", "PollInterval", 0.125f,
            "Seconds between background lobby list refreshes (at least 0.01).");
        LobbyScrollStep = Config.Bind("General", "LobbyScrollStep", 8f,
            "Pixels the lobby list moves per mouse wheel event (0.25 to 42).");
        InvalidRemoveDelay = Config.Bind("General", "InvalidRemoveDelay", 30f,
            "Seconds a lobby must stay invalid before its row is removed.");
        FriendLobbies = Config.Bind("Display", "FriendLobbies", true,
            "Colour lobbies green when the host or a member is a Steam friend.");
        BlockedLobbies = Config.Bind("Display", "BlockedLobbies", true,
            "Keep lobbies hosted by blocked users visible in red with Join disabled.");
        ShowHostName = Config.Bind("Display", "ShowHostName", true,
            "Show the host's name and the friends inside on each lobby row.");
        ShowLobbyInfo = Config.Bind("Display", "ShowLobbyInfo", true,
            "Show an inspect icon on each row that lists the lobby's members.");
        SearchTags = Config.Bind("Filter", "SearchTags", "",
            "Tags hidden by the Show menu's Hide tags option, separated by commas, semicolons or new lines.");
        EnableLogging = Config.Bind("Debug", "EnableLogging", false,
            "Write detailed diagnostic messages to the log.");
        MinimizeProbeExposure = Config.Bind("Privacy", "MinimizeProbeExposure", false,
            "Probe each lobby only once, skipping the follow-up and hover probes.");

        // Fires when the entry's value changes while the game runs. The handler calls only a
        // static method and holds no reference to this instance.
        SearchTags.SettingChanged += (sender, args) => StableLobbyManager.NotifySearchTagsChanged();

        // HasAnyPatches looks for patches owned by PluginGuid, the same id given to the Harmony
        // instance below. A second Plugin in the same process therefore finds the first one's
        // patches and skips PatchAll.
        if (!Harmony.HasAnyPatches(PluginGuid))
        {
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
        }
    }

    private void Update()
    {
        StableLobbyManager.Tick();
    }

    private void OnDestroy()
    {
        StableLobbyManager.Shutdown();
    }
}
