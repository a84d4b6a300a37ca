using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StbImageWriteSharp;
using Xunit;

/// <summary>Starts the app as README does, in a working folder of its own, with typed commands as its input.</summary>
public sealed class App
{
    public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "smartcam-" + Guid.NewGuid())).FullName;
    Process _process;
    Task<string> _output;

    /// <summary>Commands are separated by "; ".</summary>
    public App Start(string arguments, string commands)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SmartCam.exe");
        _process = Process.Start(new ProcessStartInfo("mono", exe + " " + arguments)
        {
            WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        });
        _output = _process.StandardOutput.ReadToEndAsync();
        _process.StandardInput.Write(commands.Replace("; ", "\n") + "\n");
        _process.StandardInput.Close();
        return this;
    }

    /// <summary>Waits for the app to end by itself; returns what it printed.</summary>
    public string Output()
    {
        Assert.True(_process.WaitForExit(30000), "the app did not end");
        return _output.Result;
    }

    public string Run(string arguments, string commands) => Start(arguments, commands).Output();
    public string Prefs(string app) => File.ReadAllText(Path.Combine(Folder, app + ".prefs"));

    /// <summary>Writes a PNG for the stand-in cameras to show: red above, blue below.</summary>
    public string Picture()
    {
        var path = Path.Combine(Folder, "picture.png");
        using (var file = File.Create(path))
        {
            new ImageWriter().WritePng(Pixels(320, 240), 320, 240, ColorComponents.RedGreenBlueAlpha, file);
        }
        return path;
    }

    public static byte[] Jpeg(int width, int height)
    {
        var jpeg = new MemoryStream();
        new ImageWriter().WriteJpg(Pixels(width, height), width, height, ColorComponents.RedGreenBlueAlpha, jpeg, 90);
        return jpeg.ToArray();
    }

    static byte[] Pixels(int width, int height) => Enumerable.Range(0, width * height)
        .SelectMany(i => i < width * height / 2 ? new byte[] { 255, 0, 0, 255 } : new byte[] { 0, 0, 255, 255 }).ToArray();

    /// <summary>STX, the length in ASCII digits, EOT, the data.</summary>
    public static byte[] Packet(byte[] data) => Encoding.ASCII.GetBytes("\u0002" + data.Length + "\u0004").Concat(data).ToArray();

    /// <summary>Connects once the server listens and has settled on its port.</summary>
    public static TcpClient Connect(int port)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                Thread.Sleep(300);
                return new TcpClient("127.0.0.1", port);
            }
            catch (SocketException) when (i < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public static void Send(int port, byte[] data)
    {
        using (var client = Connect(port))
        {
            client.GetStream().Write(data, 0, data.Length);
        }
    }
}
