/*
 * Holds a minimum resolution and an incoming image reference; its Update does nothing.
 */
using UnityEngine;
using UnityEngine.UI;

public class ServerWindowResolution : MonoBehaviour
{
    public Vector2Int MinResolution = new Vector2Int(640, 480);
    public RawImage IncomingImage;

    void Update()
    {
        
    }
}
