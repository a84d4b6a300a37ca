/*
 * Shows a centered modal IMGUI window asking to allow camera use. No quits the application; Yes
 * closes the window, reruns Client.Start and destroys this object shortly afterward.
 */
using UnityEngine;

public class PermissionsRationaleDialog : MonoBehaviour
{
    public int DialogWidth = 512;
    public int DialogHeight = 256;

    private bool _windowOpen = true;

    private void DoMyWindow(int windowId)
    {
        // Rects here are relative to the window, not the screen.
        GUI.Label(new Rect(10, 20, DialogWidth - 20, DialogHeight - 50), "You need your cam to stream.");

        var no = new Rect(10, DialogHeight - 30, 100, 60);
        if (GUI.Button(no, "No"))
        {
            Application.Quit();
        }

        var yes = new Rect(DialogWidth - 110, DialogHeight - 30, 100, 60);
        if (GUI.Button(yes, "Yes"))
        {
            _windowOpen = false;
            Client.Instance.Start();
            // The short delay lets the current GUI pass finish before the object goes away.
            Destroy(gameObject, 0.1f);
        }
    }

    private void OnGUI()
    {
        if (_windowOpen)
        {
            // Example: on a 1920x1080 screen with a 512x256 dialog the window starts at (704,
            // 412).
            Rect windowRect = new Rect(Screen.width / 2 - DialogWidth / 2, Screen.height / 2 - DialogHeight / 2, DialogWidth, DialogHeight);
            GUI.ModalWindow(0, windowRect, DoMyWindow, "Permissions Request Dialog");
        }
    }
}
