// Stand-in for the game's main menu scene, built in code instead of loaded from a scene file: the network
// manager and the lobby browser with its controls, list and row prefabs; not the game's scene.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class MenuScene
{
    private static readonly Color Orange = new Color(1f, 0.397f, 0f, 1f);

    private MenuScene()
    {
    }

    public GameNetworkManager NetworkManager { get; private set; }
    public SteamLobbyManager LobbyManager { get; private set; }
    public GameObject LobbyBrowser { get; private set; }
    public ScrollRect ListScroll { get; private set; }

    public static MenuScene Load()
    {
        MenuScene scene = new MenuScene();
        TMP_FontAsset font = new TMP_FontAsset("3270-Regular SDF", Ascii());

        GameObject canvas = new GameObject("Canvas");
        Rect(canvas, Vector2.zero, new Vector2(1920f, 1080f));
        scene.NetworkManager = new GameObject("NetworkManager").AddComponent<GameNetworkManager>();

        GameObject menu = Child("MenuManager", canvas.transform);
        SteamLobbyManager manager = menu.AddComponent<SteamLobbyManager>();
        scene.LobbyManager = manager;

        GameObject browser = Child("LobbyList", canvas.transform);
        Rect(browser, Vector2.zero, new Vector2(900f, 600f));
        browser.SetActive(false);
        scene.LobbyBrowser = browser;

        GameObject panel = Child("ListPanel", browser.transform);
        Rect(panel, Vector2.zero, new Vector2(860f, 560f));

        GameObject input = Child("ServerTagInputField", panel.transform);
        Rect(input, new Vector2(-250f, 250f), new Vector2(300f, 30f));
        TMP_InputField field = input.AddComponent<TMP_InputField>();
        field.characterLimit = 15;
        GameObject textArea = Child("Text Area", input.transform);
        field.placeholder = Label("Placeholder", textArea.transform, "Enter a tag...", font);
        Label("Text", textArea.transform, "", font);
        manager.serverTagInputField = field;

        GameObject sort = Child("Dropdown", panel.transform);
        Rect(sort, new Vector2(-20f, 250f), new Vector2(140f, 30f));
        TMP_Dropdown sortDropdown = sort.AddComponent<TMP_Dropdown>();
        sortDropdown.captionText = Label("Label", sort.transform, "", font);
        sortDropdown.AddOptions(new System.Collections.Generic.List<string> { "Sort: Close", "Sort: Far", "Sort: Worldwide" });
        sortDropdown.SetValueWithoutNotify(manager.sortByDistanceSetting);
        sortDropdown.onValueChanged.AddListener(delegate(int value)
        {
            manager.sortByDistanceSetting = value;
            manager.LoadServerList();
        });

        GameObject refresh = Child("RefreshButton", panel.transform);
        refresh.AddComponent<Button>().onClick.AddListener(manager.LoadServerList);
        Label("Text", refresh.transform, "Refresh", font);

        GameObject challenge = Child("ToggleChallengeSort", panel.transform);
        challenge.AddComponent<Toggle>().onValueChanged.AddListener(delegate(bool value)
        {
            manager.sortWithChallengeMoons = value;
        });
        Label("Label", challenge.transform, "Challenge moons", font);

        GameObject mods = Child("ToggleMods", panel.transform);
        mods.AddComponent<Toggle>().onValueChanged.AddListener(delegate(bool value)
        {
            manager.censorDetectedModLobbies = value;
        });
        Label("Label", mods.transform, "With detected mods", font);

        GameObject scroll = Child("Scroll View", panel.transform);
        Rect(scroll, new Vector2(0f, -20f), new Vector2(840f, 420f));
        GameObject viewport = Child("Viewport", scroll.transform);
        Rect(viewport, Vector2.zero, new Vector2(840f, 420f));
        GameObject content = Child("Content", viewport.transform);
        RectTransform contentRect = Rect(content, Vector2.zero, new Vector2(0f, 420f));
        contentRect.anchorMin = new Vector2(0f, 1f);
        contentRect.anchorMax = new Vector2(1f, 1f);
        contentRect.pivot = new Vector2(0.5f, 1f);
        ScrollRect scrollRect = scroll.AddComponent<ScrollRect>();
        scrollRect.viewport = (RectTransform)viewport.transform;
        scrollRect.content = contentRect;
        scrollRect.scrollSensitivity = 35f;
        scene.ListScroll = scrollRect;
        manager.levelListContainer = content.transform;

        manager.serverListBlankText = Label("ServerListBlankText", panel.transform, "", font);

        GameObject prefabs = Child("Prefabs", canvas.transform);
        prefabs.SetActive(false);
        manager.LobbySlotPrefab = SlotPrefab("LobbyListItem", prefabs.transform, font);
        manager.LobbySlotPrefabChallenge = SlotPrefab("LobbyListItemChallenge", prefabs.transform, font);
        return scene;
    }

    /// <summary>
    /// Opening the lobby browser loads the server list, as the game's menu does.
    /// </summary>
    public void OpenLobbyBrowser()
    {
        LobbyBrowser.SetActive(true);
        LobbyManager.LoadServerList();
    }

    private static GameObject SlotPrefab(string name, Transform parent, TMP_FontAsset font)
    {
        GameObject row = Child(name, parent);
        RectTransform rect = Rect(row, Vector2.zero, new Vector2(0f, 40f));
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        row.AddComponent<Image>().color = new Color(0.1f, 0.06f, 0.04f, 0.9f);
        LobbySlot slot = row.AddComponent<LobbySlot>();
        slot.LobbyName = Label("ServerName", row.transform, "", font);
        slot.LobbyName.fontSize = 20f;
        slot.playerCount = Label("NumPlayers", row.transform, "", font);
        slot.playerCount.fontSize = 18f;

        GameObject join = Child("JoinButton", row.transform);
        join.AddComponent<Image>().color = Orange;
        join.AddComponent<Button>();
        Label("Text", join.transform, "Join", font).color = Color.white;
        return row;
    }

    private static GameObject Child(string name, Transform parent)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    private static RectTransform Rect(GameObject gameObject, Vector2 position, Vector2 size)
    {
        RectTransform rect = (RectTransform)gameObject.transform;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static TextMeshProUGUI Label(string name, Transform parent, string text, TMP_FontAsset font)
    {
        TextMeshProUGUI label = Child(name, parent).AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.font = font;
        label.color = Orange;
        return label;
    }

    private static string Ascii()
    {
        char[] characters = new char[95];
        for (int i = 0; i < characters.Length; i++)
        {
            characters[i] = (char)(32 + i);
        }

        return new string(characters);
    }
}
