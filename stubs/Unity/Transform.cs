// Stand-in for the Unity engine's Transform and RectTransform: a parent/child tree with the RectTransform
// layout values the plug-in reads and writes; not the real engine.
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Unlike Unity's Transform, this stub keeps no position, scale or world matrix; only the
/// parent/child lists and localRotation are stored.
/// </summary>
public class Transform : Component
{
    internal Transform parentTransform;
    internal List<Transform> children = new List<Transform>();

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Transform parent
    {
        get => parentTransform;
        set => SetParent(value);
    }

    public int childCount => children.Count;

    public Transform GetChild(int index)
    {
        return children[index];
    }

    /// <summary>
    /// worldPositionStays is ignored in this stub, and no position is ever recomputed. In Unity,
    /// true adjusts the local values so that the world position stays the same.
    /// </summary>
    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        if (parentTransform != null)
        {
            parentTransform.children.Remove(this);
        }

        parentTransform = newParent;
        if (newParent != null)
        {
            newParent.children.Add(this);
        }
    }

    /// <summary>
    /// Finds a descendant by a slash-separated path of child names, such as "Text Area/Placeholder".
    /// </summary>
    public Transform Find(string path)
    {
        Transform cursor = this;
        foreach (string part in path.Split('/'))
        {
            Transform next = null;
            foreach (Transform child in cursor.children)
            {
                if (child.gameObject.name == part)
                {
                    next = child;
                    break;
                }
            }

            if (next == null)
            {
                return null;
            }

            cursor = next;
        }

        return cursor;
    }

    public int GetSiblingIndex()
    {
        // An object with no parent gives 0 in this stub, while Unity gives its index among the
        // scene's root objects.
        return parentTransform == null ? 0 : parentTransform.children.IndexOf(this);
    }

    public void SetSiblingIndex(int index)
    {
        // Here a root object is left as it is, while Unity reorders it among the scene's roots.
        if (parentTransform == null)
        {
            return;
        }

        List<Transform> siblings = parentTransform.children;
        siblings.Remove(this);
        siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
    }

    public void SetAsLastSibling()
    {
        SetSiblingIndex(int.MaxValue);
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 anchoredPosition { get; set; }
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            Vector2 max = offsetMax;
            sizeDelta = max - value;
            anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            Vector2 min = offsetMin;
            sizeDelta = value - min;
            anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
        }
    }

    /// <summary>
    /// The size follows the parent's rect between the anchors, plus sizeDelta; the origin is at the
    /// pivot.
    /// </summary>
    public Rect rect
    {
        get
        {
            Vector2 parentSize = parentTransform is RectTransform parentRect
                ? new Vector2(parentRect.rect.width, parentRect.rect.height)
                : Vector2.zero;
            Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }
}
