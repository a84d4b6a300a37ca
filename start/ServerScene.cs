using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Program;
using InputType = InputOptionButton.InputType;

/// <summary>
/// The server's scene, written as code: its objects, their fields as the inspector sets them, and the
/// UI events wired to the scripts' handlers.
/// </summary>
public static class ServerScene
{
    public static void Build()
    {
        Screen.SetResolution(1280, 720, false);
        var server = New<Server>("Server");
        server.Image = New<RawImage>("IncomingImage");
        var ui = New<ServerUiManager>("ServerUiManager");
        ui.IpText = New<TMP_Text>("IpText");
        // A plain object used as a parent: the canvas, slider and scale text go under it, so
        // deactivating MenuPanel also hides them.
        var menu = new GameObject("MenuPanel").transform;
        ui.MenuPanel = menu.gameObject;
        // The menu button has no parent, so it stays shown while the menu panel it toggles is
        // hidden.
        NewButton("MenuButton", ui.ChangeMenu);

        var canvas = New<Canvas>("OptionCanvas", menu);
        var panel = New<PmContentSizeFitter>("OptionsPanel", canvas);
        panel.Offset = 20;
        var resizer = New<WindowResizer>("WindowResizer");
        resizer.OptionsPanel = (RectTransform)panel.transform;
        resizer.OptionCanvas = canvas;
        // The slider is both stored on the resizer and configured here under the menu.
        var slider = resizer.UiScaleSlider = New<Slider>("UiScaleSlider", menu);
        slider.minValue = 0.5f;
        slider.maxValue = 1.5f;
        // Set before listeners are added, so the canvas keeps its default scale of 1 and the text
        // is not rewritten yet.
        slider.value = 1;
        var sliderText = slider.gameObject.AddComponent<SetTextBySlider>();
        sliderText.SliderValueText = New<TMP_Text>("UiScaleText", menu);
        slider.onValueChanged.AddListener(value => sliderText.ChangeText());
        // The slider value becomes the canvas scale directly, clamped to 0.5 to 1.5. For example,
        // `slide UiScaleSlider 2` gives a scale of 1.5.
        slider.onValueChanged.AddListener(value => canvas.scaleFactor = value);

        New<ServerWindowResolution>("ServerWindowResolution").IncomingImage = server.Image;
        var camera = New<Camera>("Main Camera");
        camera.gameObject.AddComponent<UnityCapture>();

        var options = New<LoadServerOptions>("LoadServerOptions");
        (options.ResizeYes, options.ResizeNo) = YesNo(panel, "Resize", InputType.Resize);
        (options.MirrorYes, options.MirrorNo) = YesNo(panel, "Mirror", InputType.MirrorMode);
        (options.NativeResolutionYes, options.NativeResolutionNo) = YesNo(panel, "NativeResolution", InputType.NativResolution);
        // The port row's input field and save button are its children, so they hide along with the
        // row.
        var portRow = Row(panel, "PortRow", InputType.Port);
        options.PortInput = New<TMP_InputField>("PortInput", portRow);
        // Listeners run in the order they were added, so the typed port is saved before
        // StartListener runs.
        options.PortSave = NewButton("PortSave", portRow.SaveInput, portRow);
        options.PortSave.onClick.AddListener(server.StartListener);
        // Same order as the rows above: resize, mirror, native resolution, port.
        options.DataKeys = new[] { "PM_SMARTCAM_RESIZE", "PM_SMARTCAM_MIRROR", "PM_SMARTCAM_NATIVERESOLUTION", "PM_SMARTCAM_PORT" };

        var quit = New<Quit>("QuitButton");
        quit.gameObject.AddComponent<Button>().onClick.AddListener(quit.QuitThisApp);
    }

    static InputOptionButton Row(Component panel, string name, InputType type)
    {
        var row = New<InputOptionButton>(name, panel);
        row.Type = type;
        ((RectTransform)row.transform).sizeDelta = new Vector2(600, 200);
        return row;
    }

    /// <summary>An option row with a Yes and a No button, each saving its choice and colouring both.</summary>
    static (Button, Button) YesNo(Component panel, string name, InputType type)
    {
        var row = Row(panel, name + "Row", type);
        var yes = New<Image>(name + "Yes", row);
        var no = New<Image>(name + "No", row);
        // Yes saves 1 and No saves 0. Each button colours itself active and its partner inactive.
        return (Choice(row, 1, yes, no), Choice(row, 0, no, yes));
    }

    /// <summary>The button on the chosen image: saves the input, colours it active and the other inactive.</summary>
    static Button Choice(InputOptionButton row, int input, Image chosen, Image other)
    {
        var button = chosen.gameObject.AddComponent<Button>();
        // Each call captures its own row, input and image pair, so the two buttons of a row act
        // independently.
        button.onClick.AddListener(() =>
        {
            row.SaveInputBool(input);
            row.ChangeColorActive(chosen);
            row.ChangeColorInActive(other);
        });
        return button;
    }
}
