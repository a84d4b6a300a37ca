using UnityEngine;
using System.Runtime.InteropServices;


public static class WindowsUtility  {

    /// <summary>
    /// Call before setting windowed mode to prevent Windows from shrinking/greying window when losing focus
    /// </summary>
    public static void DisableWindowGhosting()
    {
        // Skipped in the editor, so the user32 call only affects a built player.
        if (!Application.isEditor)
            DisableProcessWindowsGhosting();
    }
    [DllImport("user32.dll")] static extern void DisableProcessWindowsGhosting();

}
