/*
 * Persists app settings in PlayerPrefs under a common prefix and, at startup, reads each known key
 * and pushes its value into the UI widgets, TcpSender and Client. Awake wires the resolution
 * dropdown into Client before any loading, and Start then loads everything, so Client and
 * TcpSender must already have their static instances set. Keys never saved come back as "0", which
 * is treated like any stored value.
 */
using System.Collections.Generic;
using UnityEngine;

public class DataManager : MonoBehaviour
{
    public GameObject[] OptionsPanels;
    public CanvasRenderer BrightnessPanel;

    /// <summary>
    /// Prepended to every key, so "cam" is stored as "SmartCam_cam".
    /// </summary>
    private string _prefix = "SmartCam_";
    private string[] _saveData = { "ip", "port", "cam", "res", "frameRate", "jpg" };
    private Dictionary<string, string> _loadData = new Dictionary<string, string>();

    public static DataManager Instance;

    private void Awake()
    {
        Instance = this;
        // Depends on Client.Instance already being assigned; OptionsPanels index 2 must hold the
        // resolution dropdown.
        Client.Instance.SetResDropDown(OptionsPanels[2].GetComponent<TMPro.TMP_Dropdown>());
    }

    private void Start()
    {
        BrightnessPanel.SetAlpha(0);
        Load();
    }

    public void Save(string dataName, string dataValue)
    {
        PlayerPrefs.SetString(_prefix + dataName, dataValue);
    }

    private void Load()
    {
        foreach (var dataName in _saveData)
        {
            string key = _prefix + dataName;
            // A key that was never saved reads as "0", so on first run the camera index,
            // frame-rate id and quality id all become 0.
            _loadData.Add(dataName, PlayerPrefs.GetString(key, "0"));
        }

        foreach (var data in _loadData)
        {
            switch (data.Key)
            {
                case "ip":
                    OptionsPanels[0].GetComponent<TMPro.TMP_InputField>().SetTextWithoutNotify(data.Value);
                    TcpSender.Instance.ChangeIp(data.Value, false);
                    break;
                case "port":
                    OptionsPanels[1].GetComponent<TMPro.TMP_InputField>().SetTextWithoutNotify(data.Value);
                    TcpSender.Instance.ChangePort(data.Value, false);
                    break;
                case "res":
                    Client.Instance.ChangeResolution(data.Value);
                    break;
                case "frameRate":
                    // The stored value is the dropdown index, not the FPS; ChangeFramerate maps it
                    // to the actual rate.
                    OptionsPanels[3].GetComponent<TMPro.TMP_Dropdown>().SetValueWithoutNotify(int.Parse(data.Value));
                    Client.Instance.ChangeFramerate(int.Parse(data.Value));
                    break;
                case "cam":
                    Client.Instance.SetCam(int.Parse(data.Value));
                    break;
                case "jpg":
                    TcpSender.Instance.ChangeQuality(int.Parse(data.Value));
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the value read during Load, or the string "false" when that name was not loaded.
    /// </summary>
    public string GetLoadData(string dataName)
    {
        foreach (var data in _loadData)
        {
            if (data.Key == dataName)
            {
                return data.Value;
            }
        }
        return "false";
    }
}
