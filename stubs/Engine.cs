// Stand-in for the Unity engine (UnityEngine) and its player, so that the scripts of src/ run on
// Mono: only the members that src/, the starts and the player call. See shared/DESIGN.md.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using StbImageSharp;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Resolution
    {
        public int width, height;
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => r + "," + g + "," + b + "," + a;
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum ColorSpace
    {
        Gamma,
        Linear
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public class WaitForEndOfFrame
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RequireComponent : Attribute
    {
        public RequireComponent(Type type) { }
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static float Log(float f) => (float)Math.Log(f);
    }

    public static class Debug
    {
        /// <summary>
        /// These print to standard output with a prefix, where Unity writes to its log and console.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Screen
    {
        public static int width, height, sleepTimeout;

        /// <summary>
        /// The fullscreen argument is ignored here, while Unity also switches the window mode. Only
        /// the stored size changes.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
        public static bool runInBackground;
        internal static bool quitting;

        /// <summary>
        /// Always true in this stub, unlike a built Unity player, where it is false.
        /// </summary>
        public static bool isEditor => true;
        public static void Quit() => quitting = true;
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace => ColorSpace.Gamma;
    }

    public static class Input
    {
        internal static bool leftButton;
        public static bool GetMouseButton(int button) => button == 0 && leftButton;
    }

    /// <summary>Immediate-mode GUI: records what each OnGUI draws, and answers a typed click.</summary>
    public static class GUI
    {
        internal static readonly List<string> drawn = new List<string>();
        internal static string click;

        public static void Label(Rect position, string text) => drawn.Add("\"" + text + "\"");

        public static bool Button(Rect position, string text)
        {
            drawn.Add("[" + text + "]");
            if (text != click) return false;
            click = null;
            return true;
        }

        public static Rect ModalWindow(int id, Rect clientRect, Action<int> func, string text)
        {
            drawn.Add("window \"" + text + "\"");
            func(id);
            return clientRect;
        }
    }

    /// <summary>Kept in a file of each program, so that settings outlive a restart.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();
        static string file;

        internal static void Load(string path)
        {
            file = path;
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                var pair = line.Split('\t');
                values[pair[0]] = pair[1];
            }
        }

        public static bool HasKey(string key) => values.ContainsKey(key);
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out var value) ? value : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => int.TryParse(GetString(key), out var value) ? value : defaultValue;
        public static void SetInt(string key, int value) => SetString(key, value.ToString());

        public static void SetString(string key, string value)
        {
            values[key] = value;
            // The whole file is rewritten on every set, where Unity writes its prefs on Save or on
            // quitting.
            File.WriteAllLines(file, values.Select(pair => pair.Key + "\t" + pair.Value));
        }
    }

    public class Object
    {
        public string name;

        /// <summary>
        /// Only GameObjects can be passed here, while Unity also destroys single components.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) => Player.destroyAt[(GameObject)obj] = Player.time + t;

        public static T FindObjectOfType<T>() where T : Object =>
            Player.components.Where(c => c.gameObject.activeInHierarchy).OfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<RectTransform>();
        }

        public Transform transform { get; }
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _active = value;
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Player.components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() where T : class =>
            GetComponent<T>() ?? transform.children.Select(child => child.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        /// <summary>What the `screen` command prints of this component, or null.</summary>
        internal virtual string Show() => null;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Vector3 localEulerAngles;

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public class Camera : Behaviour
    {
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor = 1;
        internal override string Show() => "scale " + scaleFactor.ToString("0.0#", CultureInfo.InvariantCulture);
    }

    public class CanvasRenderer : Component
    {
        float _alpha = 1;
        public void SetAlpha(float alpha) => _alpha = alpha;
        internal override string Show() => "alpha " + _alpha.ToString("0.0#", CultureInfo.InvariantCulture);
    }

    /// <summary>Real pixels: RGBA32, bottom row first, as Unity keeps them.</summary>
    public class Texture : Object
    {
        static int _lastId;
        readonly IntPtr _id = (IntPtr)Interlocked.Increment(ref _lastId);
        internal byte[] pixels;

        public int width { get; private set; }
        public int height { get; private set; }
        public IntPtr GetNativeTexturePtr() => _id;
        public override string ToString() => width + "x" + height;

        internal void Set(int width, int height, byte[] pixels = null)
        {
            this.width = width;
            this.height = height;
            this.pixels = pixels ?? new byte[width * height * 4];
        }

        internal static byte[] Flip(byte[] pixels, int width, int height)
        {
            var flipped = new byte[pixels.Length];
            for (int y = 0; y < height; y++)
            {
                Buffer.BlockCopy(pixels, y * width * 4, flipped, (height - 1 - y) * width * 4, width * 4);
            }
            return flipped;
        }

        internal static byte[] Scale(byte[] pixels, int width, int height, int newWidth, int newHeight)
        {
            var scaled = new byte[newWidth * newHeight * 4];
            for (int y = 0; y < newHeight; y++)
            {
                for (int x = 0; x < newWidth; x++)
                {
                    Buffer.BlockCopy(pixels, (y * height / newHeight * width + x * width / newWidth) * 4, scaled, (y * newWidth + x) * 4, 4);
                }
            }
            return scaled;
        }

        internal static byte[] Decode(byte[] file, out int width, out int height)
        {
            var image = ImageResult.FromMemory(file, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            width = image.Width;
            height = image.Height;
            return Flip(image.Data, width, height);
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height, textureFormat, mipChain);

        public TextureFormat format { get; private set; }
        /// <summary>
        /// Does nothing, because the pixels array already is the texture. Unity would upload the
        /// pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public byte[] GetRawTextureData() => pixels;

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format;
            Set(width, height);
            return true;
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
            {
                Buffer.BlockCopy(from.pixels, (((int)source.y + row) * from.width + (int)source.x) * 4,
                    pixels, ((destY + row) * width + destX) * 4, (int)source.width * 4);
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTexture(int width, int height) => Set(width, height);
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Copies, scaled to the destination; a null destination is the screen.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null destination draws nothing here, where Unity draws to the screen. Scaling
            // samples the nearest pixel.
            if (dest != null)
            {
                dest.Set(dest.width, dest.height, Texture.Scale(source.pixels, source.width, source.height, dest.width, dest.height));
            }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                var pixels = Texture.Decode(data, out var width, out var height);
                tex.Set(width, height, pixels);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public struct WebCamDevice
    {
        public string name;
        public Resolution[] availableResolutions;
    }

    /// <summary>
    /// The stand-in cameras, listed by the client's start: each shows the picture file given on the
    /// client's command line, scaled to the requested size, or a plain grey frame without one.
    /// </summary>
    public class WebCamTexture : Texture
    {
        public static WebCamDevice[] devices = new WebCamDevice[0];
        public static string picture;

        public string deviceName;
        public int requestedWidth, requestedHeight;
        public float requestedFPS;

        public WebCamTexture() => Set(16, 16);

        public bool isPlaying { get; private set; }
        /// <summary>
        /// True on every frame while playing, where Unity reports true only when a new camera frame
        /// arrived.
        /// </summary>
        public bool didUpdateThisFrame => isPlaying;
        public bool videoVerticallyMirrored => false;
        public int videoRotationAngle => 0;
        public override string ToString() => deviceName + " " + base.ToString() + " at " + requestedFPS + " fps";
        public void Stop() => isPlaying = false;

        public void Play()
        {
            var frame = new byte[requestedWidth * requestedHeight * 4];
            if (picture != null)
            {
                var pixels = Decode(File.ReadAllBytes(picture), out var width, out var height);
                frame = Scale(pixels, width, height, requestedWidth, requestedHeight);
            }
            else
            {
                for (int i = 0; i < frame.Length; i++) frame[i] = (byte)(i % 4 == 3 ? 255 : 128);
            }
            Set(requestedWidth, requestedHeight, frame);
            isPlaying = true;
        }
    }

    /// <summary>
    /// The stand-in player: runs a scene's callbacks frame by frame, as Unity's player does, and takes
    /// the typed commands of shared/DESIGN.md from its input.
    /// </summary>
    public static class Player
    {
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly Dictionary<GameObject, double> destroyAt = new Dictionary<GameObject, double>();
        static readonly HashSet<Component> started = new HashSet<Component>();
        static readonly Stopwatch clock = Stopwatch.StartNew();

        internal static double time => clock.Elapsed.TotalSeconds;

        public static void Run(string prefsFile, Action buildScene, TextReader input)
        {
            PlayerPrefs.Load(prefsFile);
            buildScene();
            var lines = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) lines.Enqueue(line);
            }) { IsBackground = true }.Start();

            // Called on every component, active or not, where Unity skips Awake on inactive
            // objects until they are activated.
            Call("Awake", components, false);
            double holdUntil = 0;
            RenderTexture frame = null;
            while (!Application.quitting)
            {
                var frameStart = time;
                Call("Start", components.Where(c => Active(c) && started.Add(c)), true);
                if (time >= holdUntil && lines.TryDequeue(out var command)) holdUntil = Do(command);
                Call("Update", components, true);
                Call("LateUpdate", components, true);
                if (frame?.width != Screen.width || frame.height != Screen.height) frame = new RenderTexture(Screen.width, Screen.height);
                Call("OnRenderImage", components.Where(c => c.GetComponent<Camera>() != null), true, frame, null);
                GUI.drawn.Clear();
                Call("OnGUI", components, true);
                GUI.click = null;
                foreach (var gone in destroyAt.Where(d => d.Value <= time).Select(d => d.Key).ToList())
                {
                    destroyAt.Remove(gone);
                    Call("OnDisable", gone.components, true);
                    Call("OnDestroy", gone.components, false);
                    components.RemoveAll(gone.components.Contains);
                }
                var frameRate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                Thread.Sleep(Math.Max(0, (int)((frameStart + 1.0 / frameRate - time) * 1000)));
            }
            Call("OnApplicationQuit", components, false);
            Call("OnDisable", components, true);
            Call("OnDestroy", components, false);
        }

        /// <summary>Calls the method on each component that has it; with activeOnly, only on running ones.</summary>
        static void Call(string method, IEnumerable<Component> on, bool activeOnly, params object[] args)
        {
            foreach (var component in on)
            {
                if (activeOnly && !Running(component)) continue;
                var m = component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                try
                {
                    m?.Invoke(component, args);
                }
                catch (TargetInvocationException e)
                {
                    Console.WriteLine(component.GetType().Name + "." + method + ": " + e.InnerException);
                }
            }
        }

        static bool Active(Component c) => c.gameObject.activeInHierarchy && (c as Behaviour)?.enabled != false;

        /// <summary>Active, and started: Update and the like run only after Start.</summary>
        static bool Running(Component c) => Active(c) && started.Contains(c);

        /// <summary>Runs one typed command; returns the time until which the next lines are held.</summary>
        static double Do(string command)
        {
            var words = command.Split(new[] { ' ' }, 3);
            try
            {
                var target = words.Length < 2 ? null : components.Select(c => c.gameObject)
                    .FirstOrDefault(o => o.name == words[1] && o.activeInHierarchy);
                switch (words[0])
                {
                    case "click":
                        var button = target?.GetComponent<Button>();
                        if (button != null) button.onClick.Invoke();
                        else GUI.click = command.Substring("click ".Length);
                        break;
                    case "type":
                        var field = target.GetComponent<TMP_InputField>();
                        field.text = words.Length > 2 ? words[2] : "";
                        field.onEndEdit.Invoke(field.text);
                        break;
                    case "select":
                        target.GetComponent<TMP_Dropdown>().value = int.Parse(words[2]);
                        break;
                    case "slide":
                        target.GetComponent<Slider>().value = float.Parse(words[2], CultureInfo.InvariantCulture);
                        break;
                    case "mouse":
                        Input.leftButton = words[1] == "down";
                        break;
                    case "wait":
                        return time + double.Parse(words[1], CultureInfo.InvariantCulture);
                    case "screen":
                        Console.WriteLine("window " + Screen.width + "x" + Screen.height);
                        foreach (var shown in components.Select(c => c.gameObject).Distinct().Where(o => o.activeInHierarchy))
                        {
                            var parts = shown.components.Select(c => c.Show()).Where(s => s != null).ToList();
                            if (parts.Count > 0) Console.WriteLine(shown.name + ": " + string.Join("; ", parts));
                        }
                        if (GUI.drawn.Count > 0) Console.WriteLine("gui: " + string.Join(" ", GUI.drawn));
                        break;
                    case "quit":
                        Application.Quit();
                        break;
                    default:
                        Console.WriteLine("unknown command: " + command);
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(command + ": " + e);
            }
            return 0;
        }
    }
}
