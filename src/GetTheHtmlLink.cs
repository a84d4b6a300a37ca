/*
 * Opens the given URL through Unity's Application.OpenURL, for UI buttons.
 */
using UnityEngine;

public class GetTheHtmlLink : MonoBehaviour
{
    public void HyperLink(string url)
    {
        Application.OpenURL(url);
    }
}
