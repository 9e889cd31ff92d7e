/*
 * Code-built uGUI pieces on UiFactory.Overlay for the casino screens: a gold-rimmed bottom panel,
 * labels, and buttons that play a click before running their callback. It also builds chip buttons
 * coloured by value and paper-and-ink cards. MarkChip recovers a chip's value by parsing its
 * label, so the label format written by Chip and the parsing in ParseChip must stay in step.
 * StonedWobble shakes a panel by an amount read each frame from CasinoBank.LocalStoned.
 */
using UnityEngine;
using UnityEngine.UI;
using WeedGame.Audio;
using WeedGame.UI;

namespace WeedGame.Casino
{
    /// <summary>
    /// Casino-styled UI over UiFactory/UiTheme: deep felt panels with gold trim, candy chips,
    /// cards drawn as paper and ink. Every control is built in code and every tap plays a sound.
    /// </summary>
    public static class CasinoUI
    {
        public static readonly Color Felt = new Color(0.05f, 0.20f, 0.13f, 0.94f);
        public static readonly Color FeltVip = new Color(0.16f, 0.05f, 0.12f, 0.95f);
        public static readonly Color Gold = new Color(1f, 0.84f, 0.40f);
        public static readonly Color Soft = new Color(1f, 1f, 1f, 0.72f);

        /// <summary>Dark felt panel with a gold border and a soft shadow, anchored at the bottom.</summary>
        public static RectTransform BottomPanel(string name, Vector2 size, bool vip, out GameObject root)
        {
            // The panel is anchored and pivoted at bottom centre, with its lower edge 24 px above
            // the screen bottom.
            var rt = UiFactory.NewRect(name, UiFactory.Overlay.transform);
            root = rt.gameObject;
            UiFactory.Place(rt, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0, 24f), size);
            var bg = rt.gameObject.AddComponent<Image>();
            // This outer gold image at 0.85 alpha becomes the border once the felt is inset 3 px
            // inside it. Callers place content in the returned felt rect and use root to hide or
            // destroy the whole panel.
            UiTheme.Round(bg, new Color(Gold.r, Gold.g, Gold.b, 0.85f), 22);
            var shadow = rt.gameObject.AddComponent<Shadow>();
            shadow.effectColor = UiTheme.Shadow;
            shadow.effectDistance = new Vector2(0, -6);
            // felt inside the gold border
            var felt = UiFactory.MakePanel(rt, "Felt", vip ? FeltVip : Felt);
            felt.sprite = UiTheme.Rounded(20);
            UiFactory.Stretch(felt.rectTransform, 3f);
            return felt.rectTransform;
        }

        public static Text Label(Transform parent, string text, int size, TextAnchor anchor, Color color,
            Vector2 anchorPos, Vector2 pivot, Vector2 pos, Vector2 box)
        {
            var t = UiFactory.MakeLabel(parent, text, size, anchor, color);
            t.supportRichText = true;
            UiFactory.Place(t.rectTransform, anchorPos, pivot, pos, box);
            return t;
        }

        /// <summary>Button with a click sound.</summary>
        public static Button Button(Transform parent, string label, UnityEngine.Events.UnityAction onClick,
            Vector2 anchor, Vector2 pos, Vector2 size, Color? color = null, int fontSize = 24)
        {
            // The click sound plays before the caller's action. A null onClick still plays the
            // sound.
            var b = UiFactory.MakeButton(parent, label, () =>
            {
                GameAudio.Play("click", 0.45f, 1f);
                onClick?.Invoke();
            }, size);
            b.GetComponent<Image>().color = color ?? new Color(0.22f, 0.45f, 0.30f);
            var txt = b.GetComponentInChildren<Text>();
            txt.fontSize = fontSize;
            txt.supportRichText = true;
            // A centred pivot makes pos the button's centre relative to the anchor.
            UiFactory.Place(b.transform as RectTransform, anchor, new Vector2(0.5f, 0.5f), pos, size);
            return b;
        }

        public static Color ChipColor(int value)
        {
            if (value >= 1000) return new Color(0.95f, 0.75f, 0.20f);
            if (value >= 500) return new Color(0.55f, 0.25f, 0.7f);
            if (value >= 100) return new Color(0.12f, 0.12f, 0.14f);
            if (value >= 25) return new Color(0.15f, 0.55f, 0.25f);
            if (value >= 10) return new Color(0.18f, 0.35f, 0.8f);
            if (value >= 5) return new Color(0.8f, 0.15f, 0.15f);
            return new Color(0.85f, 0.85f, 0.85f);
        }

        /// <summary>Circular chip button (selected bet).</summary>
        public static Button Chip(Transform parent, int value, UnityEngine.Events.UnityAction onClick,
            Vector2 anchor, Vector2 pos, float size = 70f)
        {
            var col = ChipColor(value);
            // Integer division drops any remainder, so 2500 shows as "2K", and ParseChip later
            // reads that label back as 2000.
            var b = Button(parent, value >= 1000 ? (value / 1000) + "K" : value.ToString(), onClick,
                anchor, pos, new Vector2(size, size), col, value >= 100 ? 22 : 26);
            var txt = b.GetComponentInChildren<Text>();
            // Dark text is used only on the near-white chip below 5.
            txt.color = value < 5 ? new Color(0.1f, 0.1f, 0.1f) : Color.white;
            var img = b.GetComponent<Image>();
            img.sprite = UiTheme.Circle;
            img.type = Image.Type.Simple;
            // candy ring: light border + inner face
            var ring = UiFactory.MakePanel(b.transform, "Ring", new Color(1f, 1f, 1f, 0.35f));
            ring.sprite = UiTheme.Circle;
            ring.type = Image.Type.Simple;
            ring.raycastTarget = false;
            UiFactory.Stretch(ring.rectTransform, 5f);
            var inner = UiFactory.MakePanel(ring.transform, "Inner", col);
            inner.sprite = UiTheme.Circle;
            inner.type = Image.Type.Simple;
            inner.raycastTarget = false;
            UiFactory.Stretch(inner.rectTransform, 5f);
            // Moving the text last draws it over the ring and face, which were added after it.
            txt.transform.SetAsLastSibling();
            return b;
        }

        public static void MarkChip(Button chip, bool selected)
        {
            var img = chip.GetComponent<Image>();
            // Only the base image is tinted. The opaque inner face keeps the chip colour, so
            // selection shows as a gold outer rim.
            img.color = selected ? Gold : ChipColor(ParseChip(chip));
        }

        static int ParseChip(Button chip)
        {
            string s = chip.GetComponentInChildren<Text>().text;
            // A "2K" label parses to 2000, and a label that cannot be parsed falls back to 1.
            if (s.EndsWith("K") && int.TryParse(s.TrimEnd('K'), out int k)) return k * 1000;
            return int.TryParse(s, out int v) ? v : 1;
        }

        /// <summary>Playing card: ivory paper with rank and suit ink glyphs, or a card back.</summary>
        public static RectTransform Card(Transform parent, byte card, Vector2 anchor, Vector2 pos,
            float height = 120f, bool hidden = false)
        {
            // Cards use a 0.7 aspect, so the default height of 120 gives a width of 84.
            float w = height * 0.7f;
            var root = UiFactory.NewRect("Card", parent);
            UiFactory.Place(root, anchor, new Vector2(0.5f, 0.5f), pos, new Vector2(w, height));
            // This dark root image shows as a 2 px edge around the inset face.
            var shadow = root.gameObject.AddComponent<Image>();
            shadow.color = new Color(0.2f, 0.2f, 0.22f);
            shadow.raycastTarget = false;
            var face = UiFactory.MakePanel(root, "Face", hidden || card == Cards.None
                ? new Color(0.6f, 0.1f, 0.14f) : new Color(0.98f, 0.97f, 0.93f));
            face.raycastTarget = false;
            UiFactory.Stretch(face.rectTransform, 2f);
            if (hidden || card == Cards.None)
            {
                // card back: an inner panel of lighter red with a monogram
                var inner = UiFactory.MakePanel(face.transform, "Inner", new Color(0.75f, 0.2f, 0.22f));
                inner.raycastTarget = false;
                // The back's inner panel is inset 7% of the height, which is 8.4 px at 120.
                UiFactory.Stretch(inner.rectTransform, height * 0.07f);
                var pat = UiFactory.MakeLabel(inner.transform, "LT", Mathf.RoundToInt(height * 0.24f),
                    TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.5f, 0.9f));
                UiFactory.Stretch(pat.rectTransform, 0f);
                return root;
            }
            var ink = Cards.Ink(card);
            // Rank and suit are stacked on two lines in the top-left corner at 18% of the height,
            // which rounds to 22 at 120.
            var rank = UiFactory.MakeLabel(face.transform, Cards.RankNames[Cards.Rank(card)] + "\n" +
                Cards.SuitGlyphs[Cards.Suit(card)], Mathf.RoundToInt(height * 0.18f), TextAnchor.UpperLeft, ink);
            rank.lineSpacing = 0.8f;
            UiFactory.Stretch(rank.rectTransform, height * 0.05f);
            var big = UiFactory.MakeLabel(face.transform, Cards.SuitGlyphs[Cards.Suit(card)],
                Mathf.RoundToInt(height * 0.42f), TextAnchor.MiddleCenter, ink);
            UiFactory.Stretch(big.rectTransform, 0f);
            // At height 120 the left edge moves in by 10.08 and the bottom edge drops by 9.6. The
            // centred glyph therefore shifts about 5 px right and 4.8 px down.
            big.rectTransform.offsetMin = new Vector2(w * 0.12f, -height * 0.08f); // nudge toward centre
            return root;
        }

        /// <summary>Destroy everything in a container.</summary>
        public static void Clear(Transform t)
        {
            // Destruction is deferred to the end of the frame, so childCount is unchanged
            // immediately after this call.
            for (int i = t.childCount - 1; i >= 0; i--) Object.Destroy(t.GetChild(i).gameObject);
        }

        /// <summary>Gentle wobble that grows with this client's stoned level (juice only).</summary>
        public static void Wobble(RectTransform rt, float seed)
        {
            var w = rt.gameObject.AddComponent<StonedWobble>();
            w.seed = seed;
        }

        /// <summary>
        /// N0 inserts group separators from the current culture and no decimals.
        /// </summary>
        public static string Money(int v) => "$" + v.ToString("N0");
    }

    /// <summary>Per-panel juice: wobbles while the local player is stoned.</summary>
    public class StonedWobble : MonoBehaviour
    {
        /// <summary>
        /// The seed varies both speed and phase, so panels with different seeds don't move in step.
        /// </summary>
        public float seed;
        RectTransform rt;
        Vector2 basePos;
        bool captured;

        void LateUpdate()
        {
            if (rt == null) rt = (RectTransform)transform;
            // The rest position is captured on the first LateUpdate. From then on this component
            // rewrites anchoredPosition every frame around that captured point.
            if (!captured)
            {
                basePos = rt.anchoredPosition;
                captured = true;
            }
            // The offset reaches up to 7 px and the tilt up to 4 degrees per unit of stoned level.
            // A level of 0 returns the panel to its base position with no rotation.
            float s = CasinoBank.LocalStoned();
            // With seed 1 the time runs at 1.03 times normal speed and is shifted by 7.1.
            float t = Time.time * (0.9f + seed * 0.13f) + seed * 7.1f;
            rt.anchoredPosition = basePos + new Vector2(
                Mathf.Sin(t * 1.3f), Mathf.Sin(t * 0.9f + 1.7f)) * (s * 7f);
            transform.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(t * 0.7f) * s * 4f);
        }
    }
}
