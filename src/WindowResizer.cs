/*
 * Each frame picks a window size: the screen size, or the server's texture resolution when native
 * resolution is on. Raises it to MinResolution when too small, lowers the UI scale while the
 * options panel is too tall, and applies the size windowed.
 */
using UnityEngine;
using UnityEngine.UI;

public class WindowResizer : MonoBehaviour
{
    public Vector2Int MinResolution = new Vector2Int(1280, 720);
    
    public RectTransform OptionsPanel;
    public Canvas OptionCanvas;
    public Slider UiScaleSlider;

    Server _server;

    private void Awake()
    {
        _server = Server.Instance;
    }

    // Update is called once per frame
    void Update()
    {
        var newResolution = new Vector2Int(Screen.width, Screen.height);
        if (_server.GetNativeResolution()) newResolution = _server.GetTextureResolution();

        // Both sides are replaced together, so 1920x600 becomes 1280x720, not 1920x720.
        if (newResolution.x < MinResolution.x || newResolution.y < MinResolution.y)
        {
            newResolution.x = MinResolution.x;
            newResolution.y = MinResolution.y;
        }

        // Reduce scale factor untill options fit into screen
        if ((OptionsPanel.sizeDelta.y * OptionCanvas.scaleFactor) > newResolution.y) UiScaleSlider.value -= 0.1f;
        Screen.SetResolution(newResolution.x, newResolution.y, false);
    }
}
