/*
 * Shows the sibling slider's value to one decimal place in a text field, at start and on each
 * ChangeText call.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Slider))]
public class SetTextBySlider : MonoBehaviour
{
    public TMP_Text SliderValueText;

    Slider _slider;

    private void Start()
    {
        _slider = GetComponent<Slider>();
        // For example, 3.14 displays as "3.1".
        SliderValueText.text = _slider.value.ToString("F1");
    }

    public void ChangeText()
    {
        SliderValueText.text = _slider.value.ToString("F1");
    }
}
