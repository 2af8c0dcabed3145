using HarmonyLib;
using Steamworks;
using Steamworks.Data;

namespace LobbyRework;

/// <summary>
/// Hands the game's own lobby list to StableLobbyManager and rescans the rows it built.
/// </summary>
[HarmonyPatch(typeof(SteamLobbyManager), "loadLobbyListAndFilter")]
internal static class LoadLobbyListAndFilterPatch
{
    private static void Prefix(Lobby[] lobbyList)
    {
        StableLobbyManager.ObserveVanillaLobbyList(lobbyList);
    }

    private static void Postfix(SteamLobbyManager __instance)
    {
        StableLobbyManager.NotifyVanillaUiChanged(__instance);
    }
}

/// <summary>
/// While the search field filters names locally, the game's reload would send its text to Steam as a
/// tag, so the plug-in refreshes instead and the game's reload is skipped.
/// </summary>
[HarmonyPatch(typeof(SteamLobbyManager), "LoadServerList")]
internal static class LoadServerListPatch
{
    private static int searchListenerManagerId;

    private static bool Prefix(SteamLobbyManager __instance)
    {
        int managerId = __instance.GetInstanceID();
        if (searchListenerManagerId != managerId && __instance.serverTagInputField != null)
        {
            searchListenerManagerId = managerId;
            __instance.serverTagInputField.onValueChanged.AddListener(
                delegate(string text) { StableLobbyManager.NotifyLocalNameSearchChanged(__instance); });
        }

        if (!StableLobbyManager.HasActiveLocalNameSearch(__instance))
        {
            return true;
        }

        StableLobbyManager.SuppressVanillaServerListReload(__instance);
        return false;
    }
}

/// <summary>
/// Skips the game's member-joined handler while hosting, after the plug-in has kept steamIdsInLobby
/// complete.
/// </summary>
[HarmonyPatch(typeof(GameNetworkManager), "SteamMatchmaking_OnLobbyMemberJoined")]
internal static class LobbyMemberJoinedPatch
{
    private static bool Prefix(GameNetworkManager __instance, Lobby lobby, Friend friend)
    {
        return !StableLobbyManager.HandleHostLobbyMemberJoinedWithoutNameMutation(lobby, friend, __instance);
    }
}
