/*
 * Keeps this rect's height equal to the summed heights of its children plus a fixed Offset per
 * child, recomputed every frame.
 */
using System.Collections.Generic;
using UnityEngine;

public class PmContentSizeFitter : MonoBehaviour
{
    public float Offset;
    private List<RectTransform> _rects = new List<RectTransform>();
    private RectTransform _rect;

    private void Start()
    {
        // Children are captured once here, so children added later are not counted.
        for (int i = 0; i < transform.childCount; i++)
        {
            _rects.Add(transform.GetChild(i).GetComponent<RectTransform>());
        }

        _rect = GetComponent<RectTransform>();
    }

    private void Update()
    {
        // Example: children 40 and 60 tall with Offset 10 give a height of 120.
        var height = 0f;
        foreach (var rect in _rects)
        {
            height += rect.sizeDelta.y;
            height += Offset;
        }
        _rect.sizeDelta = new Vector2(_rect.sizeDelta.x, height);
    }
}
