/*
 * Quits the application, for a UI button.
 */
using UnityEngine;

public class Quit : MonoBehaviour
{
    public void QuitThisApp()
    {
        Application.Quit();
    }
}
