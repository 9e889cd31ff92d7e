using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace WeedGame.UI
{
    /// <summary>
    /// Builds the code-made uGUI: one shared overlay canvas and the panels, labels, buttons, lists
    /// and fields that every screen is put together from. Colours and font come from UiTheme.
    /// </summary>
    public static class UiFactory
    {
        public static Color PanelColor => UiTheme.CreamGlass;
        public static Color AccentColor => UiTheme.SunsetInk;
        public static Color ButtonColor => UiTheme.Teal;
        public static Font Font => UiTheme.Font;

        static Canvas overlay;

        /// <summary>The root screen-space canvas, made on first use and again if it was destroyed.</summary>
        public static Canvas Overlay
        {
            get
            {
                if (overlay != null) return overlay;
                var go = new GameObject("UiOverlay", typeof(RectTransform));
                Object.DontDestroyOnLoad(go);
                overlay = go.AddComponent<Canvas>();
                overlay.renderMode = RenderMode.ScreenSpaceOverlay;
                var scaler = go.AddComponent<CanvasScaler>();
                // The screens are laid out in 1920x1080 units.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                go.AddComponent<GraphicRaycaster>();
                return overlay;
            }
        }

        public static RectTransform NewRect(string name, Transform parent)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Anchors at one point: pos is measured from it to the pivot, size is the rect's size.</summary>
        public static void Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        /// <summary>Fills the parent, kept inset from every edge.</summary>
        public static void Stretch(RectTransform rt, float inset = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        public static Text MakeLabel(Transform parent, string text, int size) =>
            MakeLabel(parent, text, size, TextAnchor.MiddleLeft, UiTheme.Ink);

        public static Text MakeLabel(Transform parent, string text, int size, TextAnchor anchor, Color color)
        {
            var t = NewRect("Label", parent).gameObject.AddComponent<Text>();
            t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.alignment = anchor;
            t.color = color;
            // Labels never catch clicks, so a button under one still gets it.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>A rounded, flat-coloured panel on a GameObject with the given name.</summary>
        public static Image MakePanel(Transform parent, string name, Color color) =>
            UiTheme.Round(NewRect(name, parent).gameObject.AddComponent<Image>(), color);

        /// <summary>A rounded button with its label as a stretched Text child; the label keeps to
        /// ink or white, whichever reads on the button's colour.</summary>
        public static Button MakeButton(Transform parent, string label, UnityAction onClick, Vector2 size)
        {
            var rt = NewRect("Button", parent);
            rt.sizeDelta = size;
            var img = UiTheme.Round(rt.gameObject.AddComponent<Image>(), ButtonColor, 14);
            var b = rt.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            if (onClick != null) b.onClick.AddListener(onClick);
            var t = MakeLabel(rt, label, 24, TextAnchor.MiddleCenter, Color.white);
            Stretch(t.rectTransform);
            t.gameObject.AddComponent<ContrastLabel>().background = img;
            return b;
        }

        /// <summary>The quieter sand look for buttons next to a main action.</summary>
        public static Button Secondary(Button b)
        {
            b.GetComponent<Image>().color = UiTheme.Sand;
            return b;
        }

        public static Text Heading(Text t)
        {
            t.fontStyle = FontStyle.Bold;
            return t;
        }

        /// <summary>Lifts a card off the screen with a soft drop shadow.</summary>
        public static Image Card(Image img)
        {
            var s = img.gameObject.AddComponent<Shadow>();
            s.effectColor = UiTheme.Shadow;
            s.effectDistance = new Vector2(0f, -6f);
            return img;
        }

        /// <summary>A fixed height inside a layout group.</summary>
        public static void Fixed(Component c, float height)
        {
            var le = c.GetComponent<LayoutElement>();
            if (le == null) le = c.gameObject.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
        }

        /// <summary>Stacks the children top to bottom at full width, each at its own height.</summary>
        public static VerticalLayoutGroup VerticalStack(RectTransform rt, float spacing, int padding = 0)
        {
            var g = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            g.spacing = spacing;
            g.padding = new RectOffset(padding, padding, padding, padding);
            g.childAlignment = TextAnchor.UpperCenter;
            g.childControlWidth = true;
            g.childControlHeight = true;
            g.childForceExpandWidth = true;
            g.childForceExpandHeight = false;
            return g;
        }

        /// <summary>A vertical scroll list; rows go into content, which grows to fit them.</summary>
        public static ScrollRect MakeScroll(Transform parent, out RectTransform content, float spacing, int padding)
        {
            var rt = NewRect("Scroll", parent);
            // An invisible graphic, so the wheel scrolls between the rows too.
            rt.gameObject.AddComponent<Image>().color = Color.clear;
            var scroll = rt.gameObject.AddComponent<ScrollRect>();
            var viewport = NewRect("Viewport", rt);
            Stretch(viewport);
            viewport.gameObject.AddComponent<RectMask2D>();
            content = NewRect("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            VerticalStack(content, spacing, padding);
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            return scroll;
        }

        public static RawImage MakeRaw(Transform parent, Texture texture)
        {
            var raw = NewRect("Raw", parent).gameObject.AddComponent<RawImage>();
            raw.texture = texture;
            raw.raycastTarget = false;
            return raw;
        }

        public static InputField MakeInput(Transform parent, string placeholder, Vector2 size)
        {
            var rt = NewRect("Input", parent);
            rt.sizeDelta = size;
            var bg = UiTheme.Round(rt.gameObject.AddComponent<Image>(), UiTheme.CreamGlass, 14);
            var field = rt.gameObject.AddComponent<InputField>();
            field.targetGraphic = bg;
            var hint = MakeLabel(rt, placeholder, 22, TextAnchor.MiddleLeft, UiTheme.InkFaint);
            hint.fontStyle = FontStyle.Italic;
            Stretch(hint.rectTransform, 8f);
            var text = MakeLabel(rt, string.Empty, 22, TextAnchor.MiddleLeft, UiTheme.Ink);
            text.supportRichText = false;
            Stretch(text.rectTransform, 8f);
            field.placeholder = hint;
            field.textComponent = text;
            return field;
        }

        /// <summary>A horizontal slider; onChange hears every change after the starting value.</summary>
        public static Slider MakeSlider(Transform parent, float min, float max, float value, UnityAction<float> onChange, Vector2 size)
        {
            var rt = NewRect("Slider", parent);
            rt.sizeDelta = size;
            Stretch(MakePanel(rt, "Background", UiTheme.SandDeep).rectTransform, 10f);
            var fillArea = NewRect("Fill Area", rt);
            Stretch(fillArea, 10f);
            var fill = MakePanel(fillArea, "Fill", ButtonColor);
            Stretch(fill.rectTransform);
            var handleArea = NewRect("Handle Slide Area", rt);
            Stretch(handleArea, 10f);
            var handle = MakePanel(handleArea, "Handle", Color.white);
            handle.sprite = UiTheme.Circle;
            handle.type = Image.Type.Simple;
            handle.rectTransform.sizeDelta = new Vector2(28f, 12f);
            var s = rt.gameObject.AddComponent<Slider>();
            s.fillRect = fill.rectTransform;
            s.handleRect = handle.rectTransform;
            s.targetGraphic = handle;
            s.minValue = min;
            s.maxValue = max;
            s.value = value;
            if (onChange != null) s.onValueChanged.AddListener(onChange);
            return s;
        }
    }
}
