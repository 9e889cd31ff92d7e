/*
 * Holds the interface's shared colours, hex colour strings, font and code-drawn sprites. Each
 * sprite is drawn pixel by pixel into a texture, most of them shaped by the RoundRectDist signed
 * distance. Sprites are cached by key, so each is built on its first request and reused
 * afterwards. The builders at the end put these sprites and colours onto Image and Text
 * components, and TextOnLight remaps light text colours so they can be read on cream backgrounds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WeedGame.UI
{
    /// <summary>
    /// Shared interface palette, font and code-built sprites.
    /// Sprites are built once, in code, and cached.
    /// </summary>
    public static class UiTheme
    {
        public static readonly Color Cream = new Color(1f, 0.965f, 0.900f, 1f);
        public static readonly Color CreamGlass = new Color(1f, 0.965f, 0.900f, 0.94f);
        public static readonly Color Sand = new Color(0.965f, 0.890f, 0.770f, 1f);
        public static readonly Color SandDeep = new Color(0.920f, 0.800f, 0.630f, 1f);

        public static readonly Color Ink = new Color(0.240f, 0.170f, 0.150f, 1f);
        public static readonly Color InkSoft = new Color(0.240f, 0.170f, 0.150f, 0.62f);
        public static readonly Color InkFaint = new Color(0.240f, 0.170f, 0.150f, 0.35f);

        public static readonly Color Sunset = new Color(1f, 0.55f, 0.30f, 1f);
        public static readonly Color Coral = new Color(0.95f, 0.38f, 0.45f, 1f);
        public static readonly Color SunsetInk = new Color(0.86f, 0.42f, 0.16f, 1f);
        public const string HexInk = "#3d2b26";
        public const string HexSoft = "#7a6660";
        public const string HexSunset = "#e8743f";
        public const string HexCoral = "#d9506a";
        public const string HexTeal = "#1f8a83";
        public const string HexGold = "#c7922a";
        public const string HexLeaf = "#4a8f48";

        /// <summary>
        /// t is clamped, so values below 0 give Sunset and values above 1 give Coral.
        /// </summary>
        public static Color SunsetAt(float t) => Color.Lerp(Sunset, Coral, Mathf.Clamp01(t));
        public static readonly Color Gold = new Color(1f, 0.79f, 0.36f, 1f);
        public static readonly Color Teal = new Color(0.16f, 0.60f, 0.57f, 1f);
        public static readonly Color TealDeep = new Color(0.10f, 0.40f, 0.42f, 1f);
        public static readonly Color Leaf = new Color(0.36f, 0.66f, 0.36f, 1f);
        public static readonly Color Shadow = new Color(0.25f, 0.12f, 0.08f, 0.28f);
        public static readonly Color Scrim = new Color(0.20f, 0.10f, 0.12f, 0.35f);

        public static readonly Color RowOff = new Color(0.90f, 0.87f, 0.82f, 1f);

        /// <summary>
        /// Grades 0 to 3 get their own colour; any other value falls back to Ink.
        /// </summary>
        public static Color GradeInk(int grade) => grade switch
        {
            0 => Coral,
            1 => new Color(0.60f, 0.47f, 0.30f),
            2 => Teal,
            3 => new Color(0.88f, 0.58f, 0.08f),
            _ => Ink,
        };

        /// <summary>Maps light text colors to ones readable on a cream card.</summary>
        public static Color TextOnLight(Color c)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            // Saturation is the spread between the strongest and weakest channel relative to the
            // strongest; black counts as zero.
            float sat = max > 0.001f ? (max - min) / max : 0f;
            // Bright, nearly grey colours become Ink. A translucent source keeps some of its
            // faintness: alpha 0.6 maps through InverseLerp(0.30, 0.9) to 0.5 and then to 0.55.
            if (max > 0.72f && sat < 0.18f)
            {
                return new Color(Ink.r, Ink.g, Ink.b,
                    c.a < 0.95f ? Mathf.Lerp(0.35f, 0.75f, Mathf.InverseLerp(0.30f, 0.9f, c.a)) : 1f);
            }
            // Any colour close to one of these three light greens becomes Teal and keeps its own
            // alpha.
            if (Near(c, new Color(0.55f, 0.9f, 0.5f)) || Near(c, new Color(0.7f, 1f, 0.7f))
                || Near(c, new Color(0.56f, 0.89f, 0.54f)))
                return new Color(Teal.r, Teal.g, Teal.b, c.a);
            // Pale warm yellows become a burnt orange. For example, (1, 0.9, 0.6) has saturation
            // 0.4 and matches, while Gold at (1, 0.79, 0.36) has saturation 0.64 and comes back
            // unchanged.
            if (c.r > 0.9f && c.g > 0.78f && c.b < 0.75f && sat < 0.45f)
                return new Color(0.82f, 0.45f, 0.18f, c.a);
            return c;
        }

        /// <summary>
        /// Compares by summed channel difference and ignores alpha.
        /// </summary>
        private static bool Near(Color a, Color b) =>
            Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.18f;

        // =====================================================================
        // Fonts & cached sprites
        // =====================================================================

        public static Font Font
        {
            get
            {
                // The chosen font is cached after the first lookup, so the fallback chain runs at
                // most once while it stays set.
                if (body != null) return body;
                body = Resources.Load<Font>("Fonts/IslandSans");
                if (body == null)
                {
                    try
                    {
                        // Picks the first installed name in preference order. Any exception from
                        // querying or creating OS fonts clears the result, so the built-in font is
                        // used instead.
                        var installed = new HashSet<string>(Font.GetOSInstalledFontNames());
                        string[] prefer = { "Nunito", "Nunito Sans", "Quicksand", "Segoe UI" };
                        foreach (string name in prefer)
                        {
                            if (!installed.Contains(name)) continue;
                            body = Font.CreateDynamicFontFromOSFont(name, 32);
                            break;
                        }
                    }
                    catch { body = null; }
                }
                // Last resort, Unity's built-in font, so the getter always returns a font.
                if (body == null) body = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return body;
            }
        }
        private static Font body;

        public static Sprite Rounded(int radius)
        {
            // Sprites are cached per radius, so every panel with the same radius shares one
            // texture.
            return Get("round" + radius, () => MakeRounded(radius, 0));
        }

        public static Sprite Outline(int radius, int thickness) =>
            Get($"outline{radius}_{thickness}", () => MakeRounded(radius, thickness));

        public static Sprite SoftShadow => Get("shadow", () => MakeShadow(22, 14));
        /// <summary>
        /// A radius of 32 in a 64-pixel texture makes the rounded square a full disc; Ring adds a
        /// 5-pixel stroke.
        /// </summary>
        public static Sprite Circle => Get("circle", () => MakeRounded(32, 0, 64));
        public static Sprite Ring => Get("ring", () => MakeRounded(32, 5, 64));
        public static Sprite SunsetBar => Get("sunsetbar", MakeSunsetBar);
        public static Sprite LeafIcon => Get("leaf", MakeLeaf);
        public static Sprite Wallpaper => Get("wallpaper", MakeWallpaper);
        public static Sprite Arrow => Get("arrow", MakeArrow);

        private static Sprite MakeWallpaper()
        {
            // Texture rows run bottom to top, so t = 0 is the bottom edge and t = 1 the top.
            int width = 96, height = 256;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, name = "ui_wallpaper" };
            var px = new Color32[width * height];
            var night = new Color(0.12f, 0.27f, 0.36f);
            var dusk = new Color(0.86f, 0.42f, 0.45f);
            var day = new Color(1f, 0.72f, 0.42f);
            var bot = new Color(0.20f, 0.46f, 0.50f);
            for (int y = 0; y < height; y++)
            {
                float t = y / (float)(height - 1);
                // Bands from the top down are dusk to night above 0.55, day to dusk from 0.22 to
                // 0.55, and bottom colour to day below that. The last band is clamped, so t = 0.17
                // lands halfway between the bottom colour and day, and anything below 0.12 is the
                // pure bottom colour.
                var sky = t > 0.55f ? Color.Lerp(dusk, night, (t - 0.55f) / 0.45f)
                    : t > 0.22f ? Color.Lerp(day, dusk, (t - 0.22f) / 0.33f)
                    : Color.Lerp(bot, day, Mathf.Clamp01((t - 0.12f) / 0.10f));
                for (int x = 0; x < width; x++)
                {
                    // Alpha is one minus half a pixel of signed distance, which gives a one-pixel
                    // antialiased edge around the 34-pixel corner radius.
                    float aa = Mathf.Clamp01(0.5f - RoundRectDist(x + 0.5f, y + 0.5f, width, height, 34f));
                    px[y * width + x] = new Color(sky.r, sky.g, sky.b, aa);
                }
            }
            tex.SetPixels32(px); tex.Apply(false, true);
            // The 35-pixel slice border covers the 34-pixel corners, so the corners keep their
            // shape when the sprite is stretched.
            return Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f,
                0, SpriteMeshType.FullRect, new Vector4(35, 35, 35, 35));
        }

        private static Sprite MakeArrow()
        {
            const int n = 48;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, name = "ui_arrow" };
            var px = new Color32[n * n];
            // Upward chevron: tip at the top, notch cut into the base.
            var c = new Vector2(0.5f, 0.9f);
            var p0 = new Vector2(0.12f, 0.14f);
            var p1 = new Vector2(0.5f, 0.32f);
            var p2 = new Vector2(0.88f, 0.14f);
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                var p = new Vector2((x + 0.5f) / n, (y + 0.5f) / n);
                bool inside = InTri(p, c, p0, p1) || InTri(p, c, p1, p2);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(inside ? 255 : 0));
            }
            tex.SetPixels32(px); tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        }

        private static bool InTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // Each d is the cross product of p against one edge. The point counts as inside, edges
            // included, when the three signs do not disagree, so either winding works.
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        private static Sprite Get(string key, System.Func<Sprite> make)
        {
            // Unity's null check also catches sprites that have been destroyed, which are then
            // rebuilt under the same key.
            if (sprites.TryGetValue(key, out var s) && s != null) return s;
            s = make();
            sprites[key] = s;
            return s;
        }
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        private static float RoundRectDist(float x, float y, float w, float h, float r)
        {
            // Signed distance from a point to a rectangle of size w by h centred in the texture,
            // with corner radius r: negative inside, zero on the edge, positive outside.
            float dx = Mathf.Abs(x - w * 0.5f) - (w * 0.5f - r);
            float dy = Mathf.Abs(y - h * 0.5f) - (h * 0.5f - r);
            float ox = Mathf.Max(dx, 0f), oy = Mathf.Max(dy, 0f);
            return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
        }

        private static Sprite MakeRounded(int radius, int thickness, int size = 0)
        {
            // Without an explicit size, the texture is just big enough for two corners plus a
            // little margin: radius 18 gives 40 pixels.
            int n = size > 0 ? size : radius * 2 + 4;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "ui_round" };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // The radius is capped at half the size, so a radius larger than the texture still
                // produces a disc.
                float d = RoundRectDist(x + 0.5f, y + 0.5f, n, n, Mathf.Min(radius, n * 0.5f));
                float outer = Mathf.Clamp01(0.5f - d);
                // For outlines, inner fades out pixels deeper than the thickness. With thickness
                // 3, a pixel at d = -3 gets 0.5 and one at d = -1 gets 1.
                float inner = thickness > 0 ? Mathf.Clamp01(d + thickness + 0.5f) : 1f;
                float a = outer * (thickness > 0 ? inner : 1f);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
            tex.SetPixels32(px); tex.Apply(false, true);
            // The slice border is the radius plus one, capped so the borders never meet. Circle
            // gives min(33, 31) = 31, leaving a 2-pixel stretchable centre.
            float edge = Mathf.Min(radius + 1, n / 2 - 1f);
            return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f,
                0, SpriteMeshType.FullRect, new Vector4(edge, edge, edge, edge));
        }

        private static Sprite MakeShadow(int radius, int blur)
        {
            // With SoftShadow's values (22, 14), n is 80 and inner is 22. Since inner equals the
            // radius, the core rectangle collapses and the shape is a blurred disc of radius 22.
            int n = (radius + blur) * 2 + 8;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, name = "ui_shadow" };
            var px = new Color32[n * n];
            float c = n * 0.5f, inner = c - blur - 4;
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float dx = Mathf.Abs(x + 0.5f - c) - (inner - radius);
                float dy = Mathf.Abs(y + 0.5f - c) - (inner - radius);
                float d = Mathf.Sqrt(Mathf.Max(dx, 0) * Mathf.Max(dx, 0) + Mathf.Max(dy, 0) * Mathf.Max(dy, 0))
                    + Mathf.Min(Mathf.Max(dx, dy), 0) - radius;
                // Opacity is full until d reaches -0.35 × blur (-4.9 for blur 14) and smoothly
                // falls to zero at d = blur.
                float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-blur * 0.35f, blur, d));
                px[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
            }
            tex.SetPixels32(px); tex.Apply(false, true);
            // With the default values the border is 38 of the 40-pixel half size, leaving only the
            // middle to stretch.
            float border = radius + blur + 2;
            return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f,
                0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }

        private static Sprite MakeSunsetBar()
        {
            int w = 128, h = 24;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, name = "ui_sunset" };
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // A corner radius of half the height rounds both ends into a pill.
                float aa = Mathf.Clamp01(0.5f - RoundRectDist(x + 0.5f, y + 0.5f, w, h, h * 0.5f));
                // Gold blends to Sunset across the left half. The second lerp is zero until the
                // midpoint and then blends Sunset to Coral across the right half.
                var c = Color.Lerp(Gold, Sunset, Mathf.Clamp01(x / (w * 0.5f)));
                c = Color.Lerp(c, Coral, Mathf.Clamp01((x - w * 0.5f) / (w * 0.5f)));
                // Lightens toward white by up to 18% at the top row.
                c = Color.Lerp(c, Color.white, y / (float)h * 0.18f);
                c.a = aa;
                px[y * w + x] = c;
            }
            tex.SetPixels32(px); tex.Apply(false, true);
            // Only the 13-pixel left and right caps are protected from stretching. Top and bottom
            // have no border, so the bar scales freely in height.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f,
                0, SpriteMeshType.FullRect, new Vector4(13, 0, 13, 0));
        }

        private static Sprite MakeLeaf()
        {
            int n = 64;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, name = "ui_leaf" };
            var px = new Color32[n * n];
            // Palm frond: a spine with alternating pairs of crescent leaflets.
            var origin = new Vector2(0.5f, 0.5f - 0.30f);
            float[] angles = { 90, 60, 120, 32, 148, 8, 172 };
            float[] reach = { 0.70f, 0.58f, 0.58f, 0.44f, 0.44f, 0.28f, 0.28f };
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                var p = new Vector2((x + 0.5f) / n, (y + 0.5f) / n);
                float alpha = 0f;
                for (int i = 0; i < angles.Length; i++)
                {
                    float a = angles[i] * Mathf.Deg2Rad;
                    var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    var rel = p - origin;
                    float along = Vector2.Dot(rel, dir);
                    float across = Vector2.Dot(rel, new Vector2(-dir.y, dir.x));
                    // Pixels are projected onto each leaflet's direction and skipped unless they
                    // fall between its base and its tip.
                    if (along < 0f || along > reach[i]) continue;
                    float t = along / reach[i];
                    // The width rises and falls as a sine over t^0.75, which peaks near 40% of the
                    // length and is zero at both ends. Longer leaflets are wider: reach 0.7 scales
                    // the width by 1.35 and reach 0.28 by 0.75.
                    float half = 0.085f * Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.75f)) * (reach[i] / 0.7f + 0.35f);
                    float edge = (half - Mathf.Abs(across)) * n;
                    // The edge is measured in pixels for half-pixel antialiasing, and overlapping
                    // leaflets take the larger alpha.
                    alpha = Mathf.Max(alpha, Mathf.Clamp01(edge + 0.5f));
                }
                // Stem below the fronds, same ink.
                if (Mathf.Abs(p.x - 0.5f) < 0.02f && p.y < 0.22f && p.y > 0.04f)
                    alpha = 1f;
                px[y * n + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
            tex.SetPixels32(px); tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        }

        // =====================================================================
        // Component builders
        // =====================================================================

        /// <summary>Island panel: sliced rounded sprite, flat color.</summary>
        public static Image Round(Image img, Color color, int radius = 18)
        {
            img.sprite = Rounded(radius);
            img.type = Image.Type.Sliced;
            // A multiplier of 1 keeps the sliced corners at the sprite's own pixel size.
            img.pixelsPerUnitMultiplier = 1f;
            img.color = color;
            return img;
        }

        /// <summary>
        /// Soft shadow placed as a sibling behind the panel, matching its anchors.
        /// </summary>
        public static Image DropShadow(RectTransform panel, float spread = 14f, float drop = 6f, float alpha = 1f)
        {
            var go = UiFactory.NewRect(panel.name + "_Shadow", panel.parent);
            // Taking the panel's own sibling index pushes the panel one place later, so the shadow
            // draws first, behind it.
            go.SetSiblingIndex(panel.GetSiblingIndex());
            go.anchorMin = panel.anchorMin;
            go.anchorMax = panel.anchorMax;
            go.pivot = panel.pivot;
            go.anchoredPosition = panel.anchoredPosition + new Vector2(0, -drop);
            // Offset downward by drop and grown by spread on every side.
            go.sizeDelta = panel.sizeDelta + new Vector2(spread * 2, spread * 2);
            // Keep the shadow centred behind the panel when the pivot is off-centre.
            go.anchoredPosition += new Vector2((panel.pivot.x - 0.5f) * spread * 2,
                (panel.pivot.y - 0.5f) * spread * 2);
            var img = go.gameObject.AddComponent<Image>();
            img.sprite = SoftShadow;
            img.type = Image.Type.Sliced;
            img.color = new Color(Shadow.r, Shadow.g, Shadow.b, Shadow.a * alpha);
            // Shadows and borders are created with raycasting off, so clicks reach the controls
            // beneath them.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Outline hugging a panel (state ring, selection ring).</summary>
        public static Image Border(RectTransform panel, Color color, int radius = 18, int thickness = 3)
        {
            // Created as a child of the panel, so it draws on top of the panel's own image.
            var go = UiFactory.NewRect("Border", panel);
            UiFactory.Stretch(go, 0f);
            var img = go.gameObject.AddComponent<Image>();
            img.sprite = Outline(radius, thickness);
            img.type = Image.Type.Sliced;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Row card color: sand blended toward the opaque tint.</summary>
        public static Color RowTint(Color tint, float amount) => Color.Lerp(Sand, new Color(tint.r, tint.g, tint.b, 1f), amount);

        /// <summary>
        /// Returns the same Text so the call can be chained where the component is built.
        /// </summary>
        public static Text Style(Text t, Color color)
        {
            t.font = Font;
            t.color = color;
            return t;
        }
    }

}
