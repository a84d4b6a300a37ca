/*
 * Streams each frame this camera renders to a native capture plugin. Awake sets the frame rate,
 * turns off window ghosting and forces running in the background. Start creates a plugin instance
 * through the nested Interface wrapper. OnRenderImage copies the frame to the screen, passes the
 * source texture's native pointer to the plugin and logs any warning or error result. OnDestroy
 * releases the instance.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class UnityCapture : MonoBehaviour
{
    /// <summary>
    /// The value is cast to int and passed to CaptureCreateInstance as the device number, so
    /// CaptureDevice1 passes 0.
    /// </summary>
    public enum ECaptureDevice
    {
        CaptureDevice1 = 0
    };

    public enum EResizeMode
    {
        Disabled,
        LinearResize
    };

    public enum EMirrorMode
    {
        Disabled,
        MirrorHorizontally
    };

    /// <summary>
    /// Results below 100 are warnings, so WARNING_CAPTUREINACTIVE is 2. Errors start at 100, and
    /// ERROR_PARAMETER follows as 101. SendTexture also returns 200 itself, without calling the
    /// plugin, when no instance is held.
    /// </summary>
    public enum ECaptureSendResult
    {
        SUCCESS,
        WARNING_FRAMESKIP,
        WARNING_CAPTUREINACTIVE,
        ERROR_UNSUPPORTEDGRAPHICSDEVICE = 100,
        ERROR_PARAMETER,
        ERROR_TOOLARGERESOLUTION,
        ERROR_TEXTUREFORMAT,
        ERROR_READTEXTURE,
        ERROR_INVALIDCAPTUREINSTANCEPTR = 200,
    };

    /// <summary>
    /// Owns one native capture instance pointer. The finalizer calls Close, so the instance is
    /// released even if Close is never called directly.
    /// </summary>
    public class Interface // interface to processing plugin
    {
        [DllImport("UnityCapturePlugin", EntryPoint = "CaptureCreateInstance")]
        private static extern IntPtr CaptureCreateInstance(int capNum);

        [DllImport("UnityCapturePlugin", EntryPoint = "CaptureDeleteInstance")]
        private static extern void CaptureDeleteInstance(IntPtr instance);

        [DllImport("UnityCapturePlugin", EntryPoint = "CaptureSendTexture")]
        private static extern ECaptureSendResult CaptureSendTexture(IntPtr instance, IntPtr nativeTexture, int timeout, bool useDoubleBuffering, EResizeMode resizeMode, EMirrorMode mirrorMode, bool isLinearColorSpace);

        public Interface(ECaptureDevice captureDevice)
        {
            _captureInstance = CaptureCreateInstance((int)captureDevice);
        }

        ~Interface()
        {
            Close();
        }

        public void Close()
        {
            if(_captureInstance != IntPtr.Zero)
            {
                CaptureDeleteInstance(_captureInstance);
            }
            // Zeroing the pointer after deletion makes a second Close, such as the finalizer's
            // after OnDestroy, do nothing, and makes later sends fail early.
            _captureInstance = IntPtr.Zero;
        }

        public ECaptureSendResult SendTexture(Texture source, int timeout = 1000, bool doubleBuffering = false, EResizeMode resizeMode = EResizeMode.Disabled, EMirrorMode mirrorMode = EMirrorMode.Disabled)
        {
            if(_captureInstance == IntPtr.Zero)
            {
                return ECaptureSendResult.ERROR_INVALIDCAPTUREINSTANCEPTR;
            }

            // Only the GPU texture handle is passed, not pixel data. The flag tells the plugin
            // whether the project renders in linear color space.
            return CaptureSendTexture(_captureInstance, source.GetNativeTexturePtr(), timeout, doubleBuffering, resizeMode, mirrorMode, QualitySettings.activeColorSpace == ColorSpace.Linear);
        }

        private IntPtr _captureInstance;
    }

    /// <summary>
    /// CaptureDevice is read only in Start, and TargetFrameRate only in Awake, so changing them
    /// later has no effect.
    /// </summary>
    public ECaptureDevice CaptureDevice = ECaptureDevice.CaptureDevice1;
    public int Timeout = 1000;
    public EResizeMode ResizeMode = EResizeMode.Disabled;
    public EMirrorMode MirrorMode = EMirrorMode.Disabled;
    public bool DoubleBuffering = false;
    public bool HideWarnings = false;
    public int TargetFrameRate = 60;

    private Interface _captureInterface = null;

    /// <summary>
    /// With runInBackground enabled, the player keeps rendering and sending frames when the window
    /// loses focus.
    /// </summary>
    void Awake()
    {
        Application.targetFrameRate = TargetFrameRate;
        WindowsUtility.DisableWindowGhosting();

        if (!Application.runInBackground)
        {
            Debug.LogWarning("Application.runInBackground switched to enabled for capture streaming");
            Application.runInBackground = true;
        }
    }

    void Start()
    {
        // OnRenderImage and OnDestroy both dereference this field, so they rely on Start having
        // run first.
        _captureInterface = new UnityCapture.Interface(CaptureDevice);
    }

    void OnDestroy()
    {
        _captureInterface.Close();
    }

    /// <summary>
    /// The Blit happens before sending, so the on-screen output does not depend on the send result.
    /// </summary>
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        Graphics.Blit(source, destination);

        ECaptureSendResult result = _captureInterface.SendTexture(source, Timeout, DoubleBuffering, ResizeMode, MirrorMode);

        // SUCCESS matches no case and logs nothing. Warnings can be silenced with HideWarnings,
        // but errors are always logged.
        switch(result)
        {
            case ECaptureSendResult.WARNING_FRAMESKIP:
                if(!HideWarnings)
                    Debug.LogWarning("[UnityCapture] Capture device did skip a frame read, capture frame rate will not match render frame rate.");
                break;
            case ECaptureSendResult.WARNING_CAPTUREINACTIVE:
                if (!HideWarnings)
                    Debug.LogWarning("[UnityCapture] Capture device is inactive");
                break;
            case ECaptureSendResult.ERROR_UNSUPPORTEDGRAPHICSDEVICE:
                Debug.LogError("[UnityCapture] Unsupported graphics device (only D3D11 supported)");
                break;
            case ECaptureSendResult.ERROR_PARAMETER:
                Debug.LogError("[UnityCapture] Input parameter error");
                break;
            case ECaptureSendResult.ERROR_TOOLARGERESOLUTION:
                Debug.LogError("[UnityCapture] Render resolution is too large to send to capture device");
                break;
            case ECaptureSendResult.ERROR_TEXTUREFORMAT:
                Debug.LogError("[UnityCapture] Render texture format is unsupported (only basic non-HDR (ARGB32) and HDR (FP16/ARGB Half) formats are supported)");
                break;
            case ECaptureSendResult.ERROR_READTEXTURE:
                Debug.LogError("[UnityCapture] Error while reading texture image data");
                break;
            case ECaptureSendResult.ERROR_INVALIDCAPTUREINSTANCEPTR:
                Debug.LogError("[UnityCapture] Invalid Capture Instance Pointer");
                break;
        }
    }
}
