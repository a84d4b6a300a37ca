/*
 * Shows the machine's IPv4 address on start and toggles the menu panel open and closed; the panel
 * starts closed.
 */
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public class ServerUiManager : MonoBehaviour
{
    public GameObject MenuPanel;
    public TMPro.TMP_Text IpText;

    private void Start()
    {
        SetIpText();
        CloseMenu();
    }

    private void SetIpText()
    {
        IpText.text = GetLocalIPAddress();
    }

    public void ChangeMenu()
    {
        if (MenuPanel.activeInHierarchy)
        {
            CloseMenu();
        }
        else
        {
            OpenMenu();
        }
    }

    private void OpenMenu()
    {
        MenuPanel.SetActive(true);
    }

    private void CloseMenu()
    {
        MenuPanel.SetActive(false);
    }

    /// <summary>
    /// Returns the first IPv4 address in the host's DNS entry and throws if there is none, which
    /// also stops Start before the menu is closed.
    /// </summary>
    public static string GetLocalIPAddress()
    {
        var host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (var ip in host.AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                return ip.ToString();
            }
        }
        throw new System.Exception("No network adapters with an IPv4 address in the system!");
    }
}
