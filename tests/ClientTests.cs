/*
 * Runs the app in client mode, each test in a fresh temporary folder, and checks what it prints.
 * Output is split at each "window 720x1280" header, so index 0 is what came before the first
 * screen command and index 1 is the first screen. Tests also check the saved client.prefs file.
 * The streaming tests listen on a local port, unpack the STX/length/EOT packets and decode the
 * JPEG to check its size, its colours and the quality it was written at.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using StbImageSharp;
using Xunit;

public class ClientTests
{
    readonly App _app = new App();

    string[] Screens(string commands) => _app.Run("client " + _app.Picture(), commands).Split(new[] { "window 720x1280" }, StringSplitOptions.None);

    [Fact]
    public void CameraPreviewShowsThePictureAtTheChosenSize()
    {
        var screen = Screens("wait 0.3; screen; quit")[1];
        Assert.Contains("CameraImage: colour 255,255,255,255; texture Back Camera 720x1280 at 15 fps", screen);
        Assert.Contains("aspect ratio 0.563", screen);
        var shown = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(_app.Folder, "CameraImage.png")), ColorComponents.RedGreenBlueAlpha);
        Assert.Equal((720, 1280), (shown.Width, shown.Height));
        // The first four bytes are the top-left pixel and the last four are the bottom-right one,
        // so red then blue shows the picture was scaled without being flipped.
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 0, 255, 255 }, shown.Data.Take(4).Concat(shown.Data.Skip(shown.Data.Length - 4)));
    }

    [Fact]
    public void PermissionDialogYesStartsTheCameraAndGoesAwayNoQuits()
    {
        var screens = Screens("wait 0.2; screen; click Yes; wait 0.3; screen; quit");
        Assert.Contains("gui: window \"Permissions Request Dialog\" \"You need your cam to stream.\" [No] [Yes]", screens[1]);
        Assert.DoesNotContain("gui:", screens[2]);
        Assert.Contains("texture Back Camera 720x1280", screens[2]);
        // Run asserts that the app ends within 30 s with no quit command, so clicking No must end
        // it by itself.
        _app.Run("client", "wait 0.2; click No");
    }

    [Fact]
    public void SwitchCameraStepsToTheNextCameraWrapsRoundAndIsSaved()
    {
        // The camera index goes 0, 1, 0, 1 over three clicks, and the last value is the one found
        // in the prefs.
        var screens = Screens("click SwitchCamera; screen; click SwitchCamera; screen; click SwitchCamera; quit");
        Assert.Contains("texture Front Camera", screens[1]);
        Assert.Contains("ResolutionDropdown: dropdown [1280x720, 640x480]", screens[1]);
        Assert.Contains("texture Back Camera", screens[2]);
        Assert.Contains("ResolutionDropdown: dropdown [1280x720, 1920x1080, 640x480]", screens[2]);
        Assert.Contains("SmartCam_cam\t1", _app.Prefs("client"));
    }

    [Fact]
    public void ResolutionsAreFilteredBestFirstAndAChoiceRestartsTheCamera()
    {
        var screens = Screens("screen; select ResolutionDropdown 2; screen; quit");
        Assert.Contains("ResolutionDropdown: dropdown [1280x720, 1920x1080, 640x480] choice 0", screens[1]);
        Assert.Contains("ResolutionDropdown: dropdown [1280x720, 1920x1080, 640x480] choice 2", screens[2]);
        Assert.Contains("texture Back Camera 640x480", screens[2]);
        Assert.Contains("SmartCam_res\t640x480", _app.Prefs("client"));
    }

    [Fact]
    public void SettingsAreSavedAndComeBackAfterARestart()
    {
        // Once the front camera is chosen, resolution index 1 is 640x480 in its list, and
        // frame-rate index 3 is 60 in [15, 25, 30, 60]; frameRate and jpg are saved as indexes,
        // but res is saved as text.
        Screens("type IpInput 127.0.0.1; type PortInput 27500; click SwitchCamera; select ResolutionDropdown 1; select FrameRateDropdown 3; select QualityDropdown 2; quit");
        var prefs = _app.Prefs("client");
        foreach (var saved in new[] { "ip\t127.0.0.1", "port\t27500", "cam\t1", "res\t640x480", "frameRate\t3", "jpg\t2" })
        {
            Assert.Contains("SmartCam_" + saved, prefs);
        }
        var screen = Screens("wait 0.2; screen; quit")[1];
        Assert.Contains("IpInput: input \"127.0.0.1\"", screen);
        Assert.Contains("PortInput: input \"27500\"", screen);
        Assert.Contains("texture Front Camera 640x480 at 60 fps", screen);
        Assert.Contains("ResolutionDropdown: dropdown [1280x720, 640x480] choice 1", screen);
        Assert.Contains("FrameRateDropdown: dropdown [15, 25, 30, 60] choice 3", screen);

        // Camera 5 is out of range, so on load the app falls back to the back camera.
        File.WriteAllText(Path.Combine(_app.Folder, "client.prefs"), prefs.Replace("cam\t1", "cam\t5")); // a camera that is gone
        screen = Screens("wait 0.2; screen; quit")[1];
        Assert.Contains("texture Back Camera 640x480 at 60 fps", screen);
        // The saved "640x480" is index 1 for the front camera but index 2 here, so the resolution
        // is matched by value and not by index.
        Assert.Contains("ResolutionDropdown: dropdown [1280x720, 1920x1080, 640x480] choice 2", screen);
    }

    [Fact]
    public void StreamsEachFrameAsAPacketOnANewConnectionAtTheChosenQuality()
    {
        // Port 0 lets the system pick a free port, and the next line reads back the port it chose.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Start is used instead of Run so the app keeps running while this thread accepts its
        // connections.
        _app.Start("client " + _app.Picture(), $"type IpInput 127.0.0.1; type PortInput {port}; click OptionsOpen; click Connect; wait 0.5; select QualityDropdown 2; wait 0.5; screen; quit");

        Receive(listener, false); // Connect's own connection, on which nothing is sent
        // Receive reads until the sender closes, so each connection holds exactly one packet.
        var packet = Receive(listener);
        Assert.Equal(2, packet[0]);
        var eot = Array.IndexOf(packet, (byte)4);
        var jpeg = packet.Skip(eot + 1).ToArray();
        // For a 5-digit length, the digits are at indexes 1 to 5 and EOT is at 6, so eot - 1 = 5
        // digits are parsed.
        Assert.Equal(jpeg.Length, int.Parse(Encoding.ASCII.GetString(packet, 1, eot - 1)));
        var image = ImageResult.FromMemory(jpeg, ColorComponents.RedGreenBlueAlpha);
        Assert.Equal((720, 1280), (image.Width, image.Height));
        // JPEG is lossy, so the top-left pixel is checked against thresholds rather than for exact
        // red.
        Assert.True(image.Data[0] > 200 && image.Data[2] < 50, "the top of the frame is red");
        Assert.Equal(20, LuminanceQuantizer(jpeg)); // quality 40, the first start's
        // Frames already sent at the old quality are skipped; if no quality-70 frame comes,
        // Receive fails after 5 s.
        while (LuminanceQuantizer(Receive(listener)) != 10) { } // quality 70, once chosen

        // Output waits for the app to end after quit, then its last screen is matched.
        Assert.Matches("BufferSizeText: text \"Buffer: \\d+ \\(\\d+\\)\nNetwork: \\d+\\.\\d\\d Mbit/s\"", _app.Output());
    }

    [Fact]
    public void AFailedConnectionIsShownAndNothingIsSent()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener leaves a port that is known to be free, so the app's connection is
        // refused.
        listener.Stop();
        var screen = Screens($"type IpInput 127.0.0.1; type PortInput {port}; click Connect; wait 0.3; screen; quit")[1];
        Assert.Contains($"LogText: text \"Can't Instantiate (127.0.0.1:{port}): System.Net.Sockets.SocketException", screen);
    }

    [Fact]
    public void BrightnessSetsTheOverlayAndTheSliderColourFollowsTheTouch()
    {
        var screens = Screens("screen; slide BrightnessSlider 0.4; mouse down; screen; mouse up; screen; quit");
        Assert.Contains("BrightnessOverlay: colour 0,0,0,255; alpha 0.0", screens[1]);
        // Slider value 0.4 gives an overlay alpha of 0.6.
        Assert.Contains("BrightnessOverlay: colour 0,0,0,255; alpha 0.6", screens[2]);
        Assert.Contains("BrightnessSlider: slider 0.4; colour 255,255,255,255", screens[2]);
        Assert.Contains("BrightnessText: text \"0.4\"", screens[2]);
        // The slider is white while the mouse is down and turns grey once it is released.
        Assert.Contains("BrightnessSlider: slider 0.4; colour 150,150,150,255", screens[3]);
    }

    [Fact]
    public void LinkPrintsItsAddressAndQuitEndsTheApp()
    {
        Assert.Contains("OpenURL: https://example.com/", _app.Run("client", "click Link; click QuitButton"));
    }

    /// <summary>
    /// With read false, the connection is accepted and closed without reading, and an empty array
    /// is returned.
    /// </summary>
    static byte[] Receive(TcpListener listener, bool read = true)
    {
        var accept = listener.AcceptTcpClientAsync();
        Assert.True(accept.Wait(5000), "no connection came");
        using (var client = accept.Result)
        using (var data = new MemoryStream())
        {
            if (read) client.GetStream().CopyTo(data);
            return data.ToArray();
        }
    }

    /// <summary>The first value of the JPEG's first quantization table (DQT), which the quality sets.</summary>
    static int LuminanceQuantizer(byte[] jpeg)
    {
        for (int i = 0; ; i++)
        {
            // The DQT marker is followed by 2 length bytes and a precision/table-id byte, so i + 5
            // is the table's first value; if there is no marker, the index runs past the end and
            // the access throws.
            if (jpeg[i] == 0xFF && jpeg[i + 1] == 0xDB) return jpeg[i + 5];
        }
    }
}
