// Stand-in for Unity's uGUI graphics (Graphic, Text, Image, RawImage, Shadow, Outline, RectMask2D): state, no drawing.
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>Preferred sizes are estimated: a glyph is half the font size wide, a line 1.15 font sizes high.</summary>
    public class Text : MaskableGraphic
    {
        public string text = string.Empty;
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle = FontStyle.Normal;
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public float lineSpacing = 1f;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow = VerticalWrapMode.Truncate;

        string[] Lines() => (supportRichText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "").Split('\n');
        float Glyph => fontSize * (fontStyle == FontStyle.Normal ? 0.5f : 0.55f);

        public float preferredWidth
        {
            get { int n = 0; foreach (var l in Lines()) n = Mathf.Max(n, l.Length); return n * Glyph; }
        }

        public float preferredHeight
        {
            get
            {
                float width = horizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null ? rectTransform.rect.width : 0f;
                int lines = 0;
                foreach (var l in Lines())
                    lines += width > 0f ? Mathf.Max(1, Mathf.CeilToInt(l.Length * Glyph / width)) : 1;
                // Unity measures text with the font's real glyph metrics; here three lines at
                // fontSize 20 and lineSpacing 1 give (1 + 2) * 20 * 1.15 = 69.
                return (1 + (lines - 1) * lineSpacing) * fontSize * 1.15f;
            }
        }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type = Type.Simple;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    /// <summary>
    /// Clips nothing in this stub, unlike Unity, where children outside this rect are masked.
    /// </summary>
    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public class RectMask2D : MonoBehaviour { }
}
