/*
 * Button helper for server options that recolors button images and applies one setting, chosen by
 * Type, to UnityCapture or Server while storing it in PlayerPrefs. Toggle-style settings go
 * through SaveInputBool with an integer flag; the port goes through SaveInput, which reads a child
 * input field.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InputOptionButton : MonoBehaviour
{
    public Color32 ActiveColor = new Color32(48, 88, 88, 255);
    public Color32 InActiveColor = new Color32(68, 68, 68, 255);

    public InputType Type;
    public enum InputType
    {
        Port,
        Resize,
        MirrorMode,
        NativResolution
    }

  public void ChangeColorActive(Image active)
  {
      active.color = ActiveColor;
  }

  public void ChangeColorInActive(Image inActive)
  {
      inActive.color = InActiveColor;
  }
    
  /// <summary>
  /// Any non-zero input turns resize and mirror on, but native resolution is enabled only by
  /// exactly 1. Port is not handled here.
  /// </summary>
  public void SaveInputBool(int input)
  {
      // Looked up on every call, so a UnityCapture must exist in the scene whenever a resize or
      // mirror button is pressed.
      UnityCapture unityCapture = FindObjectOfType<UnityCapture>();
      switch (Type)
      {
          case InputType.Resize:
              unityCapture.ResizeMode = input != 0 ? UnityCapture.EResizeMode.LinearResize : UnityCapture.EResizeMode.Disabled;
              PlayerPrefs.SetInt("PM_SMARTCAM_RESIZE", input);
              break;
          case InputType.MirrorMode:
              unityCapture.MirrorMode = input != 0 ? UnityCapture.EMirrorMode.MirrorHorizontally : UnityCapture.EMirrorMode.Disabled;
              PlayerPrefs.SetInt("PM_SMARTCAM_MIRROR", input);
              break;
          case InputType.NativResolution:
              Server.Instance.SetNativeResolution(input == 1);
              PlayerPrefs.SetInt("PM_SMARTCAM_NATIVERESOLUTION", input);
              break;
      }
  }
  
  public void SaveInput()
  {
      Server server = FindObjectOfType<Server>();
      TMP_InputField inputField =
          transform.GetComponentInChildren<TMP_InputField>();
      switch (Type)
      {
          case InputType.Port:
              // int.Parse throws on empty or non-numeric text, in which case neither the port nor
              // the saved value changes.
              server.Port = int.Parse(inputField.text);
              PlayerPrefs.SetInt("PM_SMARTCAM_PORT", server.Port);
              break;
      }
  }
}
