// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMeshPro (TMPro): only the
// members that src/, the starts and the player call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StbImageWriteSharp;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        event Action Handlers;
        public void AddListener(Action call) => Handlers += call;
        public void Invoke() => Handlers?.Invoke();
    }

    public class UnityEvent<T0>
    {
        event Action<T0> Handlers;
        public void AddListener(Action<T0> call) => Handlers += call;
        public void Invoke(T0 arg0) => Handlers?.Invoke(arg0);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color32 color = new Color32(255, 255, 255, 255);
        public RectTransform rectTransform => (RectTransform)transform;
        internal override string Show() => (enabled ? "" : "hidden ") + "colour " + color;
    }

    public class Image : Graphic
    {
    }

    /// <summary>`screen` writes the texture of a shown RawImage to NAME.png in the working folder.</summary>
    public class RawImage : Graphic
    {
        public Texture texture;

        internal override string Show()
        {
            if (!enabled || texture == null) return base.Show();
            using (var png = File.Create(gameObject.name + ".png"))
            {
                new ImageWriter().WritePng(Texture.Flip(texture.pixels, texture.width, texture.height),
                    texture.width, texture.height, ColorComponents.RedGreenBlueAlpha, png);
            }
            return base.Show() + "; texture " + texture + " in " + gameObject.name + ".png";
        }
    }

    public class AspectRatioFitter : Behaviour
    {
        public float aspectRatio;
        internal override string Show() => "aspect ratio " + aspectRatio.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public class Button : Behaviour
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Slider : Behaviour
    {
        public float minValue, maxValue = 1;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();
        float _value;

        public float value
        {
            get => _value;
            set
            {
                value = Math.Max(minValue, Math.Min(maxValue, value));
                if (value == _value) return;
                _value = value;
                onValueChanged.Invoke(value);
            }
        }

        internal override string Show() => "slider " + _value.ToString("0.0##", CultureInfo.InvariantCulture);
    }
}

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        public string text = "";
        internal override string Show() => "text \"" + text + "\"";
    }

    public class TMP_InputField : Behaviour
    {
        public string text = "";
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
        public void SetTextWithoutNotify(string input) => text = input;
        internal override string Show() => "input \"" + text + "\"";
    }

    public class TMP_Dropdown : Behaviour
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) => this.text = text;
        }

        public List<OptionData> options = new List<OptionData>();
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();
        int _value;

        public int value
        {
            get => _value;
            set
            {
                // Any index is taken and raises onValueChanged, even beyond the options.
                // TextMeshPro instead clamps the index to the option list.
                if (value == _value) return;
                _value = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetValueWithoutNotify(int input) => _value = input;
        internal override string Show() => "dropdown [" + string.Join(", ", options.Select(o => o.text)) + "] choice " + _value;
    }
}
