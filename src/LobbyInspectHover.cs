using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace LobbyRework;

/// <summary>
/// Sits on a row's "i" icon. The pointer entering the icon opens the member tooltip; the tooltip stays
/// open while the pointer is over the icon or the tooltip and closes once it has left both. Each member
/// line gets a Steam button that opens that member's profile.
/// </summary>
internal sealed class LobbyInspectHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private const float LinePadding = 7f;
    private const float MinTooltipWidth = 150f;

    public ulong LobbyId;
    public GameObject TooltipRoot;
    public RectTransform TooltipRect;
    public TMP_Text TooltipText;

    private bool pointerOverIcon;
    private bool pointerOverTooltip;
    private readonly List<KeyValuePair<ulong, string>> members = new List<KeyValuePair<ulong, string>>();

    public bool IsHovered => pointerOverIcon || pointerOverTooltip;

    public void OnPointerEnter(PointerEventData eventData)
    {
        pointerOverIcon = true;
        if (TooltipRoot == null)
        {
            return;
        }

        TooltipRoot.SetActive(true);
        TooltipRoot.transform.SetAsLastSibling();
        RefreshIfVisible();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        pointerOverIcon = false;
    }

    internal void SetTooltipHovered(bool hovered)
    {
        pointerOverTooltip = hovered;
    }

    /// <summary>
    /// Closing waits for the frame, so moving from the icon onto the tooltip keeps it open.
    /// </summary>
    private void Update()
    {
        if (TooltipRoot != null && TooltipRoot.activeSelf && !IsHovered)
        {
            TooltipRoot.SetActive(false);
        }
    }

    /// <summary>
    /// Rewrites an open tooltip from the lobby's current members, one Steam button per member line, and
    /// sizes it to its lines.
    /// </summary>
    public void RefreshIfVisible()
    {
        if (TooltipRoot == null || !TooltipRoot.activeSelf || TooltipText == null)
        {
            return;
        }

        string text = StableLobbyManager.GetLobbyInspectText(LobbyId);
        TooltipText.text = text;
        StableLobbyManager.GetLobbyInspectMembers(LobbyId, members);

        RectTransform tooltipRect = TooltipRect != null ? TooltipRect : TooltipRoot.transform as RectTransform;
        for (int i = tooltipRect.childCount - 1; i >= 0; i--)
        {
            Transform child = tooltipRect.GetChild(i);
            if (child.name == StableLobbyManager.SteamProfileButtonName)
            {
                Destroy(child.gameObject);
            }
        }

        float lineHeight = TooltipText.fontSize * 1.25f;
        for (int i = 0; i < members.Count; i++)
        {
            CreateProfileButton(tooltipRect, members[i].Key, LinePadding + ((i + 1) * lineHeight), lineHeight);
        }

        string[] lines = Regex.Replace(text, "<[^>]+>", "").Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        int longest = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            longest = Mathf.Max(longest, lines[i].Length);
        }

        float buttonSpace = members.Count > 0 ? lineHeight + 4f : 0f;
        tooltipRect.sizeDelta = new Vector2(
            Mathf.Max(MinTooltipWidth, (longest * TooltipText.fontSize * 0.6f) + (LinePadding * 3f) + buttonSpace),
            (lines.Length * lineHeight) + (LinePadding * 2f));
    }

    private static void CreateProfileButton(RectTransform tooltipRect, ulong steamId, float top, float lineHeight)
    {
        GameObject buttonObject = new GameObject(StableLobbyManager.SteamProfileButtonName);
        buttonObject.transform.SetParent(tooltipRect, false);
        Image image = buttonObject.AddComponent<Image>();
        RectTransform rect = image.rectTransform;
        rect.anchorMin = new Vector2(1f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 1f);
        rect.anchoredPosition = new Vector2(-LinePadding, -top);
        rect.sizeDelta = new Vector2(lineHeight - 2f, lineHeight - 2f);
        image.sprite = StableLobbyManager.GetSteamProfileSprite();
        image.maskable = false;
        image.raycastTarget = true;
        Button button = buttonObject.AddComponent<Button>();
        button.onClick.AddListener(delegate { StableLobbyManager.OpenSteamProfile(steamId); });
    }
}
