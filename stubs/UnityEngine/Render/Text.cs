// Stand-in for Unity's TextMesh and Font: text settings and a glyph atlas that only records which characters were asked for.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft = 3, MiddleCenter, MiddleRight, LowerLeft, LowerCenter }
    public enum TextAlignment { Left, Center }
    public enum FontStyle { Normal, Bold, Italic }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
    }

    public sealed class Font : Object
    {
        readonly HashSet<(char, int, FontStyle)> atlas = new HashSet<(char, int, FontStyle)>();
        Material mat;

        public Font(string name) { this.name = name; dynamic = true; fontSize = 16; }

        /// <summary>Raised when an atlas grew to hold newly requested characters.</summary>
        public static event Action<Font> textureRebuilt;
        public bool dynamic { get; private set; }
        public int fontSize { get; private set; }

        /// <summary>The font's own material (GUI/Text Shader) holding its glyph texture.</summary>
        public Material material
        {
            get => mat == null ? mat = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material", mainTexture = new Texture2D(256, 256, TextureFormat.Alpha8, false) { name = "Font Texture" } } : mat;
            set => mat = value;
        }

        /// <summary>The stand-in machine reports no installed fonts.</summary>
        public static string[] GetOSInstalledFontNames() => new string[0];
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
            bool grew = false;
            foreach (char c in characters ?? "") grew |= atlas.Add((c, size, style));
            if (grew) textureRebuilt?.Invoke(this);
        }
    }
}
