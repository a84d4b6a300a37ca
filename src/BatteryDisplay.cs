/*
 * Holds a reference to a TextMeshPro text field for battery output.
 */
using TMPro;
using UnityEngine;

public class BatteryDisplay : MonoBehaviour
{
    public TMP_Text BatteryText;
}
