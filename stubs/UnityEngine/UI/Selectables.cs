// Stand-in for Unity's uGUI controls (Selectable, Button, Slider, InputField, ScrollRect): state and events, no input routing.
using System;
using System.Text;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        /// <summary>No EventSystem in the stand-in: selecting changes nothing.</summary>
        public virtual void Select() { }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        public RectTransform fillRect, handleRect;
        public SliderEvent onValueChanged = new SliderEvent();
        float min, max = 1f, v;

        public float minValue { get => min; set { min = value; Set(v); } }
        public float maxValue { get => max; set { max = value; Set(v); } }
        public float value { get => v; set => Set(value); }

        /// <summary>
        /// fillRect and handleRect are never moved here, unlike Unity, which repositions them when
        /// the value changes.
        /// </summary>
        void Set(float input)
        {
            float n = Mathf.Clamp(input, min, max);
            if (n == v) return;
            v = n;
            onValueChanged.Invoke(n);
        }
    }

    /// <summary>Focus runs from ActivateInputField to DeactivateInputField; there is no typing, so tests set text.</summary>
    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber = 2, Name = 5 }
        public enum LineType { SingleLine }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        public Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public ContentType contentType = ContentType.Standard;
        public LineType lineType = LineType.SingleLine;
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public bool isFocused { get; private set; }
        string current = string.Empty;

        public string text
        {
            get => current;
            set
            {
                string t = Validate(value ?? string.Empty);
                if (characterLimit > 0 && t.Length > characterLimit) t = t.Substring(0, characterLimit);
                if (t == current) return;
                current = t;
                if (textComponent != null) textComponent.text = t;
                if (placeholder != null) placeholder.enabled = t.Length == 0;
                onValueChanged.Invoke(t);
            }
        }

        string Validate(string s)
        {
            if (lineType == LineType.SingleLine) s = s.Replace("\n", "").Replace("\t", "");
            if (contentType != ContentType.IntegerNumber) return s;
            var sb = new StringBuilder();
            foreach (char c in s)
                if (char.IsAsciiDigit(c) || (c == '-' && sb.Length == 0)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Focus is set at once here, whereas Unity's InputField only marks the field and takes
        /// focus on its next update, so there isFocused stays false until then.
        /// </summary>
        public void ActivateInputField() { if (isActiveAndEnabled && interactable) isFocused = true; }

        /// <summary>Ends an edit in progress: onEndEdit fires with the text, as in Unity.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(current);
        }

        void OnDisable() => DeactivateInputField();
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Elastic = 1, Clamped }
        public RectTransform content, viewport;
        public bool horizontal = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        /// <summary>Held, not derived from content bounds: 1 is the top.</summary>
        public float verticalNormalizedPosition = 1f;
    }
}
