using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LobbyRework;

/// <summary>
/// Moves the lobby list a fixed step per wheel event, in the wheel's direction, never past the top or the
/// bottom of the list. The ScrollRect's own sensitivity is set to 0 beside it.
/// </summary>
internal sealed class LobbyScrollWheelLimiter : MonoBehaviour, IScrollHandler
{
    public ScrollRect TargetScrollRect;
    public RectTransform FallbackContent;

    public void OnScroll(PointerEventData eventData)
    {
        RectTransform content = TargetScrollRect != null && TargetScrollRect.content != null
            ? TargetScrollRect.content
            : FallbackContent;
        float wheel = eventData == null ? 0f : eventData.scrollDelta.y;
        if (content == null || Mathf.Approximately(wheel, 0f))
        {
            return;
        }

        // A wheel turned down (negative) moves the content up, showing lower rows.
        Vector2 position = content.anchoredPosition;
        position.y = Mathf.Clamp(
            position.y - (Mathf.Sign(wheel) * StableLobbyManager.GetLobbyScrollStep()),
            0f,
            GetMaxScroll(content));
        content.anchoredPosition = position;
    }

    /// <summary>
    /// The list reaches down to the lower of the content's own height and its lowest active row.
    /// </summary>
    private float GetMaxScroll(RectTransform content)
    {
        float listHeight = content.rect.height;
        for (int i = 0; i < content.childCount; i++)
        {
            RectTransform row = content.GetChild(i) as RectTransform;
            if (row != null && row.gameObject.activeSelf)
            {
                listHeight = Mathf.Max(listHeight, -row.anchoredPosition.y + (row.rect.height * row.pivot.y));
            }
        }

        RectTransform viewport = TargetScrollRect == null ? null : TargetScrollRect.viewport;
        if (viewport == null && TargetScrollRect != null)
        {
            viewport = TargetScrollRect.transform as RectTransform;
        }

        float viewHeight = viewport == null ? 0f : viewport.rect.height;
        return Mathf.Max(0f, listHeight - viewHeight);
    }
}
