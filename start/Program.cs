using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The start: builds the scene named on the command line (client, with the picture file that its
/// cameras show, or server) and runs the stand-in player, which reads typed commands from standard
/// input. Settings are kept in client.prefs or server.prefs in the working folder.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var scene = args.Length > 0 ? args[0] : "";
        if (scene != "client" && scene != "server")
        {
            Console.WriteLine("usage: mono SmartCam.exe client [picture] | server");
            Environment.Exit(2);
        }
        Player.Run(scene + ".prefs", scene == "server" ? ServerScene.Build : (Action)(() => ClientScene.Build(args.Length > 1 ? args[1] : null)), Console.In);
        Console.Out.Flush();
        _exit(0); // Environment.Exit can hang under Mono while a server thread prints
    }

    [DllImport("libc")]
    static extern void _exit(int status);

    /// <summary>A new object with the component, under the parent where one is given.</summary>
    public static T New<T>(string name, Component parent = null) where T : Component, new()
    {
        var component = new GameObject(name).AddComponent<T>();
        if (parent != null)
        {
            component.transform.SetParent(parent.transform);
        }
        return component;
    }

    public static Button NewButton(string name, Action onClick, Component parent = null)
    {
        var button = New<Button>(name, parent);
        button.onClick.AddListener(onClick);
        return button;
    }
}
