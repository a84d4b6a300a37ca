/*
 * Restores server-side options at startup by reading each PlayerPrefs key listed in DataKeys and
 * invoking the matching yes/no or save button's click event. Replaying clicks runs whatever
 * listeners those buttons carry, so restoring goes through the same path as a user pressing them.
 * Keys not in DataKeys are left untouched.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LoadServerOptions : MonoBehaviour
{
    public Button MirrorYes;
    public Button MirrorNo;
    public Button NativeResolutionYes;
    public Button NativeResolutionNo;
    public Button ResizeYes;
    public Button ResizeNo;
    public TMP_InputField PortInput;
    public Button PortSave;

    /// <summary>
    /// Only the keys listed here are restored, in this order; unknown entries are ignored by the
    /// switch.
    /// </summary>
    public string[] DataKeys;

    private void Start()
    {
        foreach (var dataKey in DataKeys)
        {
            switch (dataKey)
            {
                case "PM_SMARTCAM_RESIZE":
                    // GetInt returns 0 for a missing key, so a setting never saved restores as No.
                    if (PlayerPrefs.GetInt(dataKey) == 0)
                    {
                        ResizeNo.onClick.Invoke();
                    }
                    else
                    {
                        ResizeYes.onClick.Invoke();
                    }

                    break;
                case "PM_SMARTCAM_MIRROR":
                    if (PlayerPrefs.GetInt(dataKey) == 0)
                    {
                        MirrorNo.onClick.Invoke();
                    }
                    else
                    {
                        MirrorYes.onClick.Invoke();
                    }

                    break;
                case "PM_SMARTCAM_NATIVERESOLUTION":
                    if (PlayerPrefs.GetInt(dataKey) == 0)
                    {
                        NativeResolutionNo.onClick.Invoke();
                    }
                    else
                    {
                        NativeResolutionYes.onClick.Invoke();
                    }

                    break;
                case "PM_SMARTCAM_PORT":
                    int port = PlayerPrefs.GetInt(dataKey);
                    // A missing or zero port falls back to 27000 before it is shown and saved.
                    if (port == 0)
                    {
                        port = 27000;
                    }
                    PortInput.SetTextWithoutNotify(port.ToString());
                    // Clicking save after setting the text applies the restored port through the
                    // button's own listeners.
                    PortSave.onClick.Invoke();
                    break;
            }
        }
    }
}
