/*
 * Runs the app in server mode, where it listens on port 27000 unless a saved port says otherwise,
 * and sends it packets built by App. Output is split at each "window " so every screen starts with
 * the window size. Tests check the shown frames, the options menu, the saved server.prefs and the
 * virtual-camera line the app prints. Restarts reuse the same folder, so settings saved by one run
 * are loaded by the next.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class ServerTests
{
    readonly App _app = new App();

    string[] Screens(string output) => output.Split(new[] { "window " }, StringSplitOptions.None);

    [Fact]
    public void ListensOnTheDefaultPortForSeveralSendersAtOnceAndShowsItsAddress()
    {
        // Screens: index 1 is before the menu opens, index 2 is with it open, and index 3 is after
        // it closes; the 2 s wait keeps the app running while the senders write.
        _app.Start("server", "screen; click MenuButton; screen; click MenuButton; wait 2; screen; quit");
        using (var slow = App.Connect(27000))
        using (var fast = App.Connect(27000))
        {
            var big = App.Packet(App.Jpeg(200, 100));
            // The slow sender stops after 10 bytes, and the fast one sends a whole packet before
            // the slow one finishes, so one unfinished connection must not hold up another.
            slow.GetStream().Write(big, 0, 10);
            var small = App.Packet(App.Jpeg(100, 50));
            fast.GetStream().Write(small, 0, small.Length);
            Thread.Sleep(300);
            slow.GetStream().Write(big, 10, big.Length - 10);
        }
        var screens = Screens(_app.Output());
        Assert.Matches("IpText: text \"\\d+\\.\\d+\\.\\d+\\.\\d+\"", screens[1]);
        Assert.DoesNotContain("UiScaleSlider", screens[1]);
        Assert.Contains("UiScaleSlider", screens[2]);
        Assert.DoesNotContain("UiScaleSlider", screens[3]);
        Assert.Contains("IncomingImage: colour 255,255,255,255; texture 200x100", screens[3]);
    }

    [Fact]
    public void ShowsEachFrameAndDropsBadPackets()
    {
        _app.Start("server", "screen; wait 2; screen; quit");
        // Bad packets: no STX first, a non-digit length, a length that is too big for an int, and
        // a length of 10 with only 5 bytes of data.
        foreach (var bad in new[] { "x5\u0004abcde", "\u0002abc\u0004abc", "\u000212345678901\u0004", "\u000210\u0004abcde" })
        {
            App.Send(27000, Encoding.ASCII.GetBytes(bad));
        }
        App.Send(27000, App.Packet(App.Jpeg(200, 100)));
        var screens = Screens(_app.Output());
        Assert.Contains("IncomingImage: hidden colour", screens[1]);
        Assert.Contains("IncomingImage: colour 255,255,255,255; texture 200x100", screens[2]);
    }

    [Fact]
    public void ASavedPortIsListenedOnNowAndAfterARestart()
    {
        // The first PortSave keeps port 27000 and the second moves the listener to 27123.
        _app.Start("server", "click MenuButton; wait 1.5; click PortSave; wait 1.5; type PortInput 27123; click PortSave; wait 1.5; quit");
        for (int save = 0; save < 2; save++) // each save comes while senders' frames are still on their way
        {
            // Connect waits until the listener is up; the 20 other clients are then opened
            // straight away.
            var senders = Enumerable.Range(0, 20).Select(i => new TcpClient("127.0.0.1", 27000)).Prepend(App.Connect(27000)).ToList();
            // If the restart never closes this connection, ReadByte times out after 5 s and the
            // test fails.
            senders[0].ReceiveTimeout = 5000;
            senders[0].GetStream().ReadByte(); // ends when the save restarts the listener
            senders.ForEach(sender => sender.Close());
        }
        App.Connect(27123).Close();
        _app.Output();
        Assert.Contains("PM_SMARTCAM_PORT\t27123", _app.Prefs("server"));
        // This run has no save command, so listening on 27123 must come from the prefs file.
        _app.Start("server", "wait 1.5; quit");
        App.Connect(27123).Close();
        _app.Output();
    }

    [Fact]
    public void EveryFrameGoesToTheVirtualCameraAndQuitButtonEndsTheApp()
    {
        var output = _app.Run("server", "wait 0.5; click QuitButton");
        Assert.Matches("capture device 0 got [1-9]\\d* frames, last resize mode 0, mirror mode 0", output);
        // Once the app has ended, nothing listens on 27000 and the connection is refused.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 27000));
    }

    [Fact]
    public void ResizeMirrorAndNativeResolutionAreSetColouredSavedAndLoaded()
    {
        var first = _app.Run("server", "click MenuButton; click ResizeYes; click MirrorYes; click NativeResolutionYes; screen; quit");
        // The second run only opens the menu, so matching colours and modes show the choices were
        // loaded back.
        foreach (var output in new[] { first, _app.Run("server", "click MenuButton; screen; quit") })
        {
            foreach (var option in new[] { "Resize", "Mirror", "NativeResolution" })
            {
                Assert.Contains(option + "Yes: colour 48,88,88,255", output);
                Assert.Contains(option + "No: colour 68,68,68,255", output);
            }
            Assert.Contains("last resize mode 1, mirror mode 1", output);
        }
    }

    [Fact]
    public void TheWindowFollowsTheReceivedPictureAndTheOptionsScaleDownToFit()
    {
        _app.Start("server", "click MenuButton; click NativeResolutionYes; wait 2; screen; wait 2; screen; quit");
        App.Send(27000, App.Packet(App.Jpeg(1600, 900)));
        // The pause spaces out the frames so that each screen, taken 2 s apart, shows a different
        // one.
        Thread.Sleep(2500);
        App.Send(27000, App.Packet(App.Jpeg(1920, 600)));
        var screens = Screens(_app.Output());
        Assert.StartsWith("1600x900", screens[1]);
        Assert.StartsWith("1280x720", screens[2]);
        Assert.Contains("OptionCanvas: scale 0.8", screens[2]);
        Assert.Contains("UiScaleSlider: slider 0.8", screens[2]);
        Assert.Contains("UiScaleText: text \"0.8\"", screens[2]);
    }
}
