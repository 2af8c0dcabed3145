// Stand-in for Unity's UI package (UnityEngine.UI): graphics, buttons, toggles and the scroll view as plain
// components that keep their state and answer pointer events; nothing is drawn. Not the real package.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public class Graphic : MonoBehaviour
{
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;

    public void SetAllDirty()
    {
    }
}

public class MaskableGraphic : Graphic
{
    public bool maskable { get; set; } = true;
}

public class Image : MaskableGraphic
{
    public Sprite sprite { get; set; }
}

public class RawImage : MaskableGraphic
{
    public Texture texture { get; set; }
}

public class Text : MaskableGraphic
{
    public string text { get; set; } = "";
}

public class Selectable : MonoBehaviour
{
    public bool interactable { get; set; } = true;
}

public class Button : Selectable, IPointerClickHandler
{
    public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

    /// <summary>
    /// A click reaches the listeners only while the button is interactable.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (interactable)
        {
            onClick.Invoke();
        }
    }

    public class ButtonClickedEvent : UnityEvent
    {
    }
}

public class ToggleGroup : MonoBehaviour
{
}

public class Toggle : Selectable, IPointerClickHandler
{
    private bool on;

    public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
    public ToggleGroup group { get; set; }
    public Graphic graphic { get; set; }

    public bool isOn
    {
        get => on;
        set
        {
            if (on != value)
            {
                on = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public void SetIsOnWithoutNotify(bool value)
    {
        on = value;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (interactable)
        {
            isOn = !isOn;
        }
    }

    public class ToggleEvent : UnityEvent<bool>
    {
    }
}

/// <summary>
/// As a wheel handler it moves content by the wheel delta times scrollSensitivity; a wheel turned down
/// (negative y) moves the content up.
/// </summary>
public class ScrollRect : MonoBehaviour, IScrollHandler
{
    public RectTransform content { get; set; }
    public RectTransform viewport { get; set; }
    public float scrollSensitivity { get; set; } = 1f;

    public void OnScroll(PointerEventData eventData)
    {
        if (content != null)
        {
            content.anchoredPosition -= new Vector2(0f, eventData.scrollDelta.y * scrollSensitivity);
        }
    }
}

public class Outline : MonoBehaviour
{
    public Color effectColor { get; set; }
    public Vector2 effectDistance { get; set; }
    public bool useGraphicAlpha { get; set; }
}
