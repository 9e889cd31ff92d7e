using UnityEngine;

namespace WeedGame.Avatar
{
    /// <summary>Everything the rig is built from: a preset with the worn cosmetics applied.</summary>
    public struct AvatarLook
    {
        public Color skin, top, bottom, accent, shoes, hairColor;
        public bool longSleeves, shorts, hood;
        public HairStyle hair;
        public HeadwearStyle hat;
        public Color hatColor, hatColor2;
        public GlassesStyle glasses;
        public Color glassesColor, lensColor;
        public NeckStyle neck;
        public Color neckColor;

        /// <summary>The colour at the wrist: the top's with long sleeves, else bare skin.</summary>
        public Color SleeveColor => longSleeves ? top : skin;
    }

    public static class AvatarPresets
    {
        /// <summary>
        /// Table order is the index Get wraps into. With six entries, -1 gives 5 (Fisher) and 7
        /// gives 1 (Skater).
        /// </summary>
        static readonly AvatarPreset[] presets =
        {
            P("Surfer", new Color(0.87f, 0.68f, 0.52f), new Color(0.2f, 0.6f, 0.65f), new Color(0.9f, 0.85f, 0.7f), new Color(1f, 0.55f, 0.2f), new Color(0.92f, 0.92f, 0.9f), new Color(0.92f, 0.8f, 0.45f), HairStyle.Short, HeadwearStyle.None, false, false, true),
            P("Skater", new Color(0.62f, 0.45f, 0.32f), new Color(0.8f, 0.2f, 0.18f), new Color(0.25f, 0.32f, 0.5f), Color.white, new Color(0.1f, 0.1f, 0.1f), new Color(0.3f, 0.2f, 0.12f), HairStyle.Short, HeadwearStyle.Cap, false, false, false),
            P("Hippie", new Color(0.95f, 0.8f, 0.68f), new Color(0.85f, 0.6f, 0.85f), new Color(0.55f, 0.4f, 0.3f), new Color(0.95f, 0.85f, 0.3f), new Color(0.45f, 0.3f, 0.2f), new Color(0.6f, 0.3f, 0.15f), HairStyle.Long, HeadwearStyle.Headband, false, false, false),
            P("Islander", new Color(0.45f, 0.3f, 0.2f), new Color(0.95f, 0.95f, 0.9f), new Color(0.3f, 0.35f, 0.25f), new Color(0.3f, 0.7f, 0.35f), new Color(0.7f, 0.55f, 0.4f), new Color(0.08f, 0.07f, 0.06f), HairStyle.Dreads, HeadwearStyle.None, false, false, false),
            P("Raver", new Color(0.75f, 0.55f, 0.4f), new Color(0.1f, 0.1f, 0.12f), new Color(0.15f, 0.15f, 0.2f), new Color(0.95f, 0.2f, 0.7f), Color.white, new Color(0.3f, 0.9f, 0.8f), HairStyle.Mohawk, HeadwearStyle.None, true, true, false),
            P("Fisher", new Color(0.9f, 0.72f, 0.58f), new Color(0.95f, 0.75f, 0.2f), new Color(0.2f, 0.3f, 0.45f), new Color(0.2f, 0.45f, 0.3f), new Color(0.35f, 0.3f, 0.25f), new Color(0.6f, 0.6f, 0.6f), HairStyle.Buzz, HeadwearStyle.Bucket, false, false, false),
        };

        /// <summary>
        /// The last three flags come in the order shades, longSleeves, shorts. Hood is not taken,
        /// so no table preset has one.
        /// </summary>
        static AvatarPreset P(string name, Color skin, Color top, Color bottom, Color accent, Color shoes, Color hairColor,
            HairStyle hair, HeadwearStyle headwear, bool shades, bool longSleeves, bool shorts)
            => new AvatarPreset { name = name, skin = skin, top = top, bottom = bottom, accent = accent, shoes = shoes, hairColor = hairColor, hair = hair, headwear = headwear, shades = shades, longSleeves = longSleeves, shorts = shorts };

        /// <summary>Any index: wrapped into the table.</summary>
        public static AvatarPreset Get(int index) => presets[(index % presets.Length + presets.Length) % presets.Length];

        /// <summary>
        /// Presets carry no hat or neck colours: the hat takes accent and top, the neck takes
        /// accent. Glasses are only Shades or none, with near-black frames and 85% opaque lenses.
        /// </summary>
        public static AvatarLook ToLook(AvatarPreset p) => new AvatarLook
        {
            skin = p.skin, top = p.top, bottom = p.bottom, accent = p.accent, shoes = p.shoes, hairColor = p.hairColor,
            longSleeves = p.longSleeves, shorts = p.shorts, hood = p.hood,
            hair = p.hair, hat = p.headwear, hatColor = p.accent, hatColor2 = p.top,
            glasses = p.shades ? GlassesStyle.Shades : GlassesStyle.None,
            glassesColor = new Color(0.1f, 0.1f, 0.1f), lensColor = new Color(0.05f, 0.05f, 0.08f, 0.85f),
            neck = NeckStyle.None, neckColor = p.accent
        };

        /// <summary>The dealer: dark hoodie, shades and a gold chain.</summary>
        public static AvatarLook Dealer
        {
            get
            {
                // A fresh look is built on every read, with headwear left at its default.
                var look = ToLook(new AvatarPreset
                {
                    name = "Dealer", skin = new Color(0.55f, 0.4f, 0.3f), top = new Color(0.16f, 0.18f, 0.16f), bottom = new Color(0.12f, 0.12f, 0.14f),
                    accent = new Color(0.3f, 0.6f, 0.3f), shoes = Color.white, hairColor = new Color(0.08f, 0.07f, 0.06f),
                    hair = HairStyle.Buzz, shades = true, longSleeves = true, hood = true
                });
                // This is set after ToLook, which always writes NeckStyle.None.
                look.neck = NeckStyle.Chain;
                look.neckColor = new Color(0.95f, 0.78f, 0.3f);
                return look;
            }
        }
    }
}
