// Stand-in for the game's lobby browser (SteamLobbyManager and LobbySlot): it asks Steam for lobbies and
// builds one row per lobby; not the game's code.
using System.Runtime.CompilerServices;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;

public class LobbySlot : MonoBehaviour
{
    public TextMeshProUGUI LobbyName;
    public TextMeshProUGUI playerCount;
    public SteamId lobbyId;
    public Lobby thisLobby;
}

public class SteamLobbyManager : MonoBehaviour
{
    public Transform levelListContainer;
    public GameObject LobbySlotPrefab;
    public GameObject LobbySlotPrefabChallenge;
    public TextMeshProUGUI serverListBlankText;
    public TMP_InputField serverTagInputField;
    public int sortByDistanceSetting = 2;
    public bool sortWithChallengeMoons;
    public bool censorDetectedModLobbies;

    private Lobby[] currentLobbyList;

    /// <summary>
    /// Clears the list and asks Steam for this version's lobbies with the search field's text as the
    /// tag ("none" when empty) and the sort setting's distance.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public async void LoadServerList()
    {
        GameNetworkManager network = GameNetworkManager.Instance;
        if (network.waitingForLobbyDataRefresh)
        {
            return;
        }

        for (int i = levelListContainer.childCount - 1; i >= 0; i--)
        {
            Destroy(levelListContainer.GetChild(i).gameObject);
        }

        serverListBlankText.text = "Loading server list...";
        network.waitingForLobbyDataRefresh = true;
        LobbyQuery query = SteamMatchmaking.LobbyList;
        switch (sortByDistanceSetting)
        {
            case 0:
                query = query.FilterDistanceClose();
                break;
            case 1:
                query = query.FilterDistanceFar();
                break;
            default:
                query = query.FilterDistanceWorldwide();
                break;
        }

        string tag = serverTagInputField.text.Trim();
        query = query.WithKeyValue("vers", network.gameVersionNum.ToString())
            .WithKeyValue("tag", tag.Length == 0 ? "none" : tag);
        currentLobbyList = await query.RequestAsync();
        network.waitingForLobbyDataRefresh = false;
        if (currentLobbyList == null)
        {
            serverListBlankText.text = "No available servers to join.";
            return;
        }

        loadLobbyListAndFilter(currentLobbyList);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void loadLobbyListAndFilter(Lobby[] lobbyList)
    {
        for (int i = 0; i < lobbyList.Length; i++)
        {
            Lobby lobby = lobbyList[i];
            GameObject prefab = lobby.GetData("chal") == "t" ? LobbySlotPrefabChallenge : LobbySlotPrefab;
            GameObject row = Instantiate(prefab, levelListContainer);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -42f * i);
            LobbySlot slot = row.GetComponent<LobbySlot>();
            slot.LobbyName.text = lobby.GetData("name");
            slot.playerCount.text = $"{lobby.MemberCount} / {lobby.MaxMembers}";
            slot.lobbyId = lobby.Id;
            slot.thisLobby = lobby;
        }

        serverListBlankText.text = lobbyList.Length == 0 ? "No available servers to join." : "";
    }
}
