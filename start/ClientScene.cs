using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Program;

/// <summary>
/// The client's scene, written as code: its objects, their fields as the inspector sets them, the UI
/// events wired to the scripts' handlers, and the stand-in cameras of the phone.
/// </summary>
public static class ClientScene
{
    public static void Build(string picture)
    {
        Screen.SetResolution(720, 1280, false);
        WebCamTexture.picture = picture;
        // Device reads its numbers as width, height pairs. The back camera gets four sizes, from
        // 640x480 up to 3840x2160, and the front camera gets three, from 320x240 up to 1280x720.
        WebCamTexture.devices = new[]
        {
            Device("Back Camera", 640, 480, 1280, 720, 1920, 1080, 3840, 2160),
            Device("Front Camera", 320, 240, 640, 480, 1280, 720),
        };

        var client = New<Client>("Client");
        client.MyImage = New<RawImage>("CameraImage");
        client.Fit = client.MyImage.gameObject.AddComponent<AspectRatioFitter>();
        client.Format = TextureFormat.RGBA32;
        client.MinResolution = new Vector2Int(640, 480);
        client.MaxResolution = new Vector2Int(1920, 1080);
        client.BestResolutions.Add(new Vector2Int(1280, 720));
        client.BestResolutions.Add(new Vector2Int(1920, 1080));
        client.OnlyUpdateWithNewPicture = true;

        var dataManager = New<DataManager>("DataManager");
        var sender = New<TcpSender>("TcpSender");
        sender.LogText = New<TMP_Text>("LogText");
        sender.BufferSizeText = New<TMP_Text>("BufferSizeText");

        var ip = New<TMP_InputField>("IpInput");
        // The player's `type IpInput TEXT` command sets the field's text and raises onEndEdit, so
        // ChangeIp receives the typed string.
        ip.onEndEdit.AddListener(sender.ChangeIp);
        var port = New<TMP_InputField>("PortInput");
        port.onEndEdit.AddListener(sender.ChangePort);
        var resolution = New<TMP_Dropdown>("ResolutionDropdown");
        // No options are added to this dropdown, unlike the frame rate and quality dropdowns. Its
        // choice starts at 0, so selecting 0 raises no event.
        resolution.onValueChanged.AddListener(client.ChangeResolution);
        // The handler receives the chosen index, not the text. For example, choosing "30" passes
        // 2.
        var frameRate = Dropdown("FrameRateDropdown", "15", "25", "30", "60");
        frameRate.onValueChanged.AddListener(client.ChangeFramerate);
        // ChangeQuality gets 0, 1 or 2 for Low, Medium or High.
        Dropdown("QualityDropdown", "Low", "Medium", "High").onValueChanged.AddListener(sender.ChangeQuality);
        dataManager.OptionsPanels = new[] { ip.gameObject, port.gameObject, resolution.gameObject, frameRate.gameObject };

        NewButton("SwitchCamera", client.ChangeCam);
        NewButton("Connect", sender.Instantiate);
        // Lambdas are needed because onClick takes a parameterless Action, while SetOptions takes
        // a bool.
        NewButton("OptionsOpen", () => sender.SetOptions(true));
        NewButton("OptionsClose", () => sender.SetOptions(false));

        var overlay = New<Image>("BrightnessOverlay");
        // The overlay starts as opaque black. Its visible strength comes from the alpha of the
        // CanvasRenderer added below, not from this colour.
        overlay.color = new Color32(0, 0, 0, 255);
        dataManager.BrightnessPanel = overlay.gameObject.AddComponent<CanvasRenderer>();
        var slider = New<Slider>("BrightnessSlider");
        // The value is set before any listener is added, so it raises onValueChanged with nobody
        // listening, and neither SetAlpha nor ChangeText runs for it.
        slider.value = 1;
        var hover = slider.gameObject.AddComponent<SetAlphaOnHover>();
        hover.ImageToScaleAlpha = slider.gameObject.AddComponent<Image>();
        hover.ActiveColor = new Color32(255, 255, 255, 255);
        hover.InActiveColor = new Color32(150, 150, 150, 255);
        hover.SetAlphaCanvas = dataManager.BrightnessPanel;
        var sliderText = slider.gameObject.AddComponent<SetTextBySlider>();
        sliderText.SliderValueText = New<TMP_Text>("BrightnessText");
        // Listeners run in the order they were added, so on each slider change the alpha is set
        // before the brightness text is rewritten.
        slider.onValueChanged.AddListener(hover.SetAlpha);
        // ChangeText takes no argument, so the lambda drops the slider value.
        slider.onValueChanged.AddListener(value => sliderText.ChangeText());

        var link = New<GetTheHtmlLink>("Link");
        link.gameObject.AddComponent<Button>().onClick.AddListener(() => link.HyperLink("https://example.com/"));
        var quit = New<Quit>("QuitButton");
        quit.gameObject.AddComponent<Button>().onClick.AddListener(quit.QuitThisApp);
        New<BatteryDisplay>("BatteryDisplay").BatteryText = New<TMP_Text>("BatteryText");
        client.PermissionDialog = New<PermissionsRationaleDialog>("PermissionDialog").gameObject;
    }

    static TMP_Dropdown Dropdown(string name, params string[] options)
    {
        var dropdown = New<TMP_Dropdown>(name);
        // Options keep the order of the arguments, so an option's index is its position in the
        // list.
        dropdown.options.AddRange(options.Select(text => new TMP_Dropdown.OptionData(text)));
        return dropdown;
    }

    /// <summary>A stand-in camera, with its resolutions given as width, height pairs.</summary>
    static WebCamDevice Device(string name, params int[] sizes)
    {
        // Each pair of numbers becomes one Resolution, and a trailing odd number is dropped. For
        // example, eight numbers give four resolutions: (0,1), (2,3), (4,5) and (6,7).
        var resolutions = Enumerable.Range(0, sizes.Length / 2)
            .Select(i => new Resolution { width = sizes[2 * i], height = sizes[2 * i + 1] });
        return new WebCamDevice { name = name, availableResolutions = resolutions.ToArray() };
    }
}
