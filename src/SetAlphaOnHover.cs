/*
 * Swaps an image's color while the left mouse button is held and restores it on release, assigning
 * only on the change. SetAlpha separately sets a canvas renderer's alpha.
 */
using UnityEngine;
using UnityEngine.UI;

public class SetAlphaOnHover : MonoBehaviour
{
    public Image ImageToScaleAlpha;
    public Color32 ActiveColor;
    public Color32 InActiveColor;
    public CanvasRenderer SetAlphaCanvas;

    bool _isActive;

    public void SetAlpha(float value)
    {
        // Alpha is inverted, so an input of 0.25 gives 0.75.
        SetAlphaCanvas.SetAlpha(1.0f - value);
    }

    void Update()
    {
        if (Input.GetMouseButton(0))
        {
            if (!_isActive) ImageToScaleAlpha.color = ActiveColor;
            _isActive = true;
        }
        else
        {
            if (_isActive) ImageToScaleAlpha.color = InActiveColor;
            _isActive = false;
        }
    }
}
