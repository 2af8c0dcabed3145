using UnityEngine;
using UnityEngine.EventSystems;

namespace LobbyRework;

/// <summary>
/// Sits on the tooltip and tells its icon's LobbyInspectHover whether the pointer is over the tooltip.
/// </summary>
internal sealed class LobbyInspectTooltipHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public LobbyInspectHover Owner;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (Owner != null)
        {
            Owner.SetTooltipHovered(true);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (Owner != null)
        {
            Owner.SetTooltipHovered(false);
        }
    }
}
