// Stand-in for TextMeshPro (TMPro): text, font assets with their character sets, the input field and the
// dropdown with its popup list, as plain components; nothing is rendered. Not the real package.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions
{
    TopLeft,
    Left,
    Center,
    MidlineLeft,
    Midline,
    MidlineRight
}

[Flags]
public enum FontStyles
{
    Normal = 0,
    Bold = 1
}

public enum TextOverflowModes
{
    Overflow,
    Ellipsis
}

/// <summary>
/// A font asset answers HasCharacter from the characters it holds; one made from an OS font holds them
/// all.
/// </summary>
public class TMP_FontAsset : UnityEngine.Object
{
    private readonly HashSet<int> characters = new HashSet<int>();
    private bool holdsAll;

    /// <summary>
    /// Stand-in only: a loaded font asset holding the given characters.
    /// </summary>
    public TMP_FontAsset(string name, string characterSet)
    {
        this.name = name;
        foreach (char character in characterSet)
        {
            characters.Add(character);
        }
    }

    public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
    public bool isMultiAtlasTexturesEnabled { get; set; }

    public bool HasCharacter(int character)
    {
        return holdsAll || characters.Contains(character);
    }

    public static TMP_FontAsset CreateFontAsset(Font font)
    {
        return new TMP_FontAsset(font.name + " SDF", "") { holdsAll = true };
    }
}

public class TMP_Text : MaskableGraphic
{
    public string text { get; set; } = "";
    public TMP_FontAsset font { get; set; }
    public float fontSize { get; set; } = 36f;
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; }
    public bool enableWordWrapping { get; set; } = true;
    public TextOverflowModes overflowMode { get; set; }
    public bool richText { get; set; } = true;
}

public class TextMeshProUGUI : TMP_Text
{
}

public class TMP_InputField : Selectable
{
    private string value = "";
    private int limit;

    public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
    public Graphic placeholder { get; set; }

    /// <summary>
    /// 0 is no limit; a positive limit cuts the text.
    /// </summary>
    public int characterLimit
    {
        get => limit;
        set
        {
            limit = value;
            text = this.value;
        }
    }

    public string text
    {
        get => value;
        set
        {
            string next = value ?? "";
            if (limit > 0 && next.Length > limit)
            {
                next = next.Substring(0, limit);
            }

            if (next != this.value)
            {
                this.value = next;
                onValueChanged.Invoke(next);
            }
        }
    }

    public class OnChangeEvent : UnityEvent<string>
    {
    }
}

/// <summary>
/// A click opens the popup: a child "Dropdown List" holding one "Item N: text" per option, each with a
/// Toggle (its graphic is the check mark) and a label. Choosing an item selects that option, raises
/// onValueChanged and closes the list.
/// </summary>
public class TMP_Dropdown : Selectable, IPointerClickHandler
{
    private int selected;
    private GameObject list;

    public List<OptionData> options { get; set; } = new List<OptionData>();
    public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
    public TMP_Text captionText { get; set; }

    public int value
    {
        get => selected;
        set
        {
            if (value != selected)
            {
                SetValueWithoutNotify(value);
                onValueChanged.Invoke(selected);
            }
        }
    }

    public bool IsExpanded => list != null;

    public void SetValueWithoutNotify(int input)
    {
        selected = Mathf.Clamp(input, 0, Math.Max(0, options.Count - 1));
        RefreshShownValue();
    }

    public void RefreshShownValue()
    {
        if (captionText != null)
        {
            captionText.text = selected < options.Count ? options[selected].text : "";
        }
    }

    public void ClearOptions()
    {
        options.Clear();
        selected = 0;
        RefreshShownValue();
    }

    public void AddOptions(List<string> labels)
    {
        foreach (string label in labels)
        {
            options.Add(new OptionData(label));
        }

        RefreshShownValue();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (interactable)
        {
            Show();
        }
    }

    public void Show()
    {
        if (list != null)
        {
            return;
        }

        list = new GameObject("Dropdown List");
        list.transform.SetParent(transform, false);
        for (int i = 0; i < options.Count; i++)
        {
            GameObject item = new GameObject($"Item {i}: {options[i].text}");
            item.transform.SetParent(list.transform, false);
            ((RectTransform)item.transform).anchoredPosition = new Vector2(0f, -20f * i);
            Toggle toggle = item.AddComponent<Toggle>();

            GameObject check = new GameObject("Item Checkmark");
            check.transform.SetParent(item.transform, false);
            toggle.graphic = check.AddComponent<Image>();

            GameObject labelObject = new GameObject("Item Label");
            labelObject.transform.SetParent(item.transform, false);
            TextMeshProUGUI label = labelObject.AddComponent<TextMeshProUGUI>();
            label.text = options[i].text;
            label.font = captionText == null ? null : captionText.font;

            toggle.SetIsOnWithoutNotify(i == selected);
            int index = i;
            toggle.onValueChanged.AddListener(delegate(bool unused)
            {
                value = index;
                Hide();
            });
        }
    }

    public void Hide()
    {
        if (list != null)
        {
            Destroy(list);
            list = null;
        }
    }

    public class OptionData
    {
        public OptionData(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public class DropdownEvent : UnityEvent<int>
    {
    }
}
