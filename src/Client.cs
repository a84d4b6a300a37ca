/*
 * Captures frames from a device camera, shows them in a UI image and, once ServerStarted is set,
 * turns each frame into a length-prefixed JPEG packet handed to TcpSender. Camera, resolution and
 * frame-rate changes all funnel into InitAndWaitForWebCamTexture, which stops the WebCamTexture,
 * rebuilds the device list and resolution dropdown, and restarts capture. Each change is saved
 * through DataManager, which replays saved choices into these same methods at startup.
 * SetResDropDown must run before Start, since ResetResolutions clears and refills that dropdown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LightBuzz.Jpeg;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Client : MonoBehaviour
{
    private int _height = 1280; //package size of the texture - source resolution
    private int _width = 720;
    private List<WebCamDevice> _devices = new List<WebCamDevice>();

    /// <summary>
    /// Used both as the camera's requested FPS and as the application's target frame rate;
    /// ChangeFramerate overwrites it.
    /// </summary>
    public int FrameRate = 30;

    /// <summary>
    /// Resolutions listed first in the dropdown, in this order, when the current camera offers them
    /// within the Min/Max bounds.
    /// </summary>
    public List<Vector2Int> BestResolutions = new List<Vector2Int>();
    private WebCamTexture _webCam;
    public TextureFormat Format;
    private JpegEncoder _encoder = new JpegEncoder();

    public RawImage MyImage;
    public AspectRatioFitter Fit;
    public GameObject PermissionDialog;

    /// <summary>
    /// When set, Update skips frames in which the camera delivered no new image, so the same
    /// picture is not encoded and sent twice.
    /// </summary>
    public bool OnlyUpdateWithNewPicture;

    private float _ratio;
    public bool ServerStarted;
    private bool _socketOn;
    private int _curCam;

    /// <summary>
    /// Inclusive bounds that a camera resolution must fall within, on both axes, to appear in the
    /// dropdown.
    /// </summary>
    public Vector2Int MinResolution;
    public Vector2Int MaxResolution;

    /// <summary>
    /// Reusable readback texture, resized only when the camera size or Format changes, so frames
    /// don't allocate a new texture.
    /// </summary>
    private Texture2D _textureToTexture2D;
    private RenderTexture _currentRenderTextureToTexture2D;
    private RenderTexture _renderTextureToTexture2D;

    private TMP_Dropdown _resDropDown;

    /// <summary>
    /// Set in Awake; DataManager and other scripts reach the capture logic through it.
    /// </summary>
    public static Client Instance;

    private void Awake()
    {
        Instance = this;
    }

    public void SetResDropDown(TMP_Dropdown dd)
    {
        _resDropDown = dd;
    }

    /// <summary>
    /// Also called again from the permission dialog's Yes button, so it recreates the readback
    /// texture each time it runs.
    /// </summary>
    public void Start()
    {
        if (GetCameraPermission())
        {
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            _textureToTexture2D = new Texture2D(1, 1, Format, false);
            InitAndWaitForWebCamTexture();
        }
    }

    private bool GetCameraPermission()
    {
        return true;
    }

    /*/
    *  Set up the Web Cam Texture and start playing it
    /*/
    private void InitAndWaitForWebCamTexture()
    {
        if (_webCam == null)
        {
            _webCam = new WebCamTexture();
        }

        // Stopping first lets the device name and requested size be changed; they apply on the
        // next Play.
        _webCam.Stop();
        _devices.Clear();
        foreach (var webCamDevice in WebCamTexture.devices)
        {
            _devices.Add(webCamDevice);
        }

        ResetResolutions();

        // Falls back to the first device when the saved index is past the end of the list.
        _webCam.deviceName = _devices.Count > _curCam ? _devices[_curCam].name : _devices[0].name;
        _webCam.requestedHeight = _height;
        _webCam.requestedWidth = _width;
        _webCam.requestedFPS = FrameRate;
        Application.targetFrameRate = FrameRate;
        MyImage.texture = _webCam;
        // The texture may still report its pre-start size here; Update corrects the size once real
        // frames arrive.
        MyImage.rectTransform.sizeDelta = new Vector2(_webCam.width, _webCam.height);
        _webCam.Play();
    }

    /// <summary>
    /// Cycles through devices, wrapping to 0 after the last one; with 3 cameras the index goes 0,
    /// 1, 2, 0.
    /// </summary>
    public void ChangeCam()
    {
        _curCam++;
        if (_curCam >= _devices.Count)
        {
            _curCam = 0;
        }
        DataManager.Instance.Save("cam", _curCam.ToString());
        InitAndWaitForWebCamTexture();
        ResetResolutions();
    }

    /// <summary>
    /// Only stores the index and refreshes the dropdown; capture switches on the next
    /// InitAndWaitForWebCamTexture call.
    /// </summary>
    public void SetCam(int cam)
    {
        _curCam = cam;
        DataManager.Instance.Save("cam", _curCam.ToString());
        ResetResolutions();
    }

    public void ChangeResolution(int id)
    {
        string text = _resDropDown.options[id].text;
        ChangeResolution(text);
    }

    /// <summary>
    /// Parses text such as "1280x720" into width 1280 and height 720 only when it matches a
    /// dropdown option; otherwise the size stays as it was, but the text is still saved and capture
    /// restarts.
    /// </summary>
    public void ChangeResolution(string res)
    {
        int i = 0;
        foreach (var option in _resDropDown.options)
        {
            if (option.text == res)
            {
                var split = res.Split('x');
                _width = int.Parse(split[0]); //package size of the texture - source resolution
                _height = int.Parse(split[1]);
                _resDropDown.SetValueWithoutNotify(i);
            }
            i++;
        }
        DataManager.Instance.Save("res", res);
        InitAndWaitForWebCamTexture();
    }

    /// <summary>
    /// Example: bounds 640x480 to 1920x1080, device offers 320x240, 640x480, 1280x720, 1920x1080
    /// and BestResolutions is {1920x1080, 1280x720}; the options become 1920x1080, 1280x720,
    /// 640x480.
    /// </summary>
    private void ResetResolutions()
    {
        _resDropDown.options.Clear();
        List<Vector2Int> remainingResolutions = new List<Vector2Int>();
        var cam = _devices.Count > _curCam ? _devices[_curCam] : _devices[0];
        foreach (var res in cam.availableResolutions)
        {
            if (res.width >= MinResolution.x && res.height >= MinResolution.y
                && res.width <= MaxResolution.x && res.height <= MaxResolution.y)
            {
                remainingResolutions.Add(new Vector2Int(res.width, res.height));
            }
        }

        foreach (var res in BestResolutions)
        {
            if (remainingResolutions.Contains(res))
            {
                _resDropDown.options.Add(new TMP_Dropdown.OptionData(res.x + "x" + res.y));
                // Removing the match keeps it from being listed a second time by the loop below.
                remainingResolutions.Remove(res);
            }
        }

        foreach (var res in remainingResolutions)
        {
            _resDropDown.options.Add(new TMP_Dropdown.OptionData(res.x + "x" + res.y));
        }
    }

    public void ChangeFramerate(int id)
    {
        switch (id)
        {
            case 0:
                FrameRate = 15;
                break;
            case 1:
                FrameRate = 25;
                break;
            case 2:
                FrameRate = 30;
                break;
            case 3:
                FrameRate = 60;
                break;
        }
        InitAndWaitForWebCamTexture();
        DataManager.Instance.Save("frameRate", id.ToString());
    }

    /*/
    *  Transfer camera images over TCP from device to server
    /*/
    private void Update()
    {
        // Skips frames until the camera reports a real size; before its first frame the texture is
        // only a tiny placeholder.
        if (_webCam.width > 100)
        {
            if (OnlyUpdateWithNewPicture)
            {
                if (!_webCam.didUpdateThisFrame)
                {
                    return;
                }
            }
            MyImage.texture = _webCam;
            // Example: 1280x720 gives a ratio of about 1.778, so sizeDelta becomes roughly 2275.6
            // by 720.
            _ratio = ((float)_webCam.width) / _webCam.height;
            Fit.aspectRatio = _ratio;
            var rectTransform = MyImage.rectTransform;
            rectTransform.sizeDelta = new Vector2(_webCam.width * _ratio, (_webCam.height));
            // Flips vertically and counter-rotates so the preview appears upright whatever
            // orientation the device reports.
            rectTransform.localScale = new Vector3(1f, _webCam.videoVerticallyMirrored ? -1f : 1f, 1f);
            rectTransform.localEulerAngles = new Vector3(0, 0, -_webCam.videoRotationAngle);
            if (ServerStarted)
            {
                TcpSender.Instance.SendData(TextureToTexture2D(_webCam));
            }
        }
    }

    private IEnumerator TextureToBytes()
    {
        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Copies the GPU camera image into CPU memory via a temporary render texture, then
    /// JPEG-encodes the raw pixels and wraps them as a packet.
    /// </summary>
    private byte[] TextureToTexture2D(Texture texture)
    {
        if (_textureToTexture2D.width != texture.width || _textureToTexture2D.height != texture.height || _textureToTexture2D.format != Format)
        {
            _textureToTexture2D.Resize(texture.width, texture.height, Format, false);
        }

        // The previously active render texture is saved here and restored after ReadPixels, so
        // other rendering is unaffected.
        _currentRenderTextureToTexture2D = RenderTexture.active;
        _renderTextureToTexture2D = RenderTexture.GetTemporary(texture.width, texture.height);
        Graphics.Blit(texture, _renderTextureToTexture2D);

        RenderTexture.active = _renderTextureToTexture2D;
        _textureToTexture2D.ReadPixels(new Rect(0, 0, _renderTextureToTexture2D.width, _renderTextureToTexture2D.height), 0, 0);
        _textureToTexture2D.Apply();

        RenderTexture.active = _currentRenderTextureToTexture2D;
        RenderTexture.ReleaseTemporary(_renderTextureToTexture2D);

        // BottomUp matches the bottom-row-first pixel order that ReadPixels produces.
        byte[] returnData = _encoder.Encode(_textureToTexture2D.GetRawTextureData(), _textureToTexture2D.width, _textureToTexture2D.height, TcpSender.Instance.JpgQuality, default(PixelFormat), Flag.BottomUp);

        return CreateDataPacket(returnData);
    }

    /// <summary>
    /// Packet layout read by Server: byte 2, the payload length as ASCII digits, byte 4, then the
    /// payload. A 34567-byte JPEG becomes 2, "34567", 4 and 34567 bytes, 34574 in total.
    /// </summary>
    private byte[] CreateDataPacket(byte[] data)
    {
        byte[] startByte = { 2 };
        byte[] endByte = { 4 };
        byte[] dataByte = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(data.Length));
        MemoryStream mStream = new MemoryStream();
        mStream.Write(startByte, 0, startByte.Length);
        mStream.Write(dataByte, 0, dataByte.Length);
        mStream.Write(endByte, 0, endByte.Length);
        mStream.Write(data, 0, data.Length);
        return mStream.ToArray();
    }

    private void OnApplicationQuit()
    {
        if (_webCam != null && _webCam.isPlaying)
        {
            _webCam.Stop();
        }    
    }
}
