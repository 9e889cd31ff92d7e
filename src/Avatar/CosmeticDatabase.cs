/*
 * Holds a fixed catalogue of cosmetic items, indexes it by id on first use, and turns a preset
 * plus five worn ids into an AvatarLook. Each item carries a style number, up to three colors and
 * flag bits, whose meaning Apply reads per slot. Lookups accept null and unknown ids, and only a
 * known id in its own slot that is not a default changes the preset's look.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeedGame.Avatar
{
    /// <summary>The clothes catalogue. The *_default items are free and keep the preset's own
    /// choice for their slot; the *_none items are free and take the slot off.</summary>
    public static class CosmeticDatabase
    {
        /// <summary>
        /// Flag bits OR together, as in LS | HD for the hoodie. Apply tests each one separately.
        /// </summary>
        const int LS = CosmeticItem.LongSleeves, SH = CosmeticItem.Shorts, HD = CosmeticItem.Hood;

        /// <summary>
        /// Outfits use a, b and c for top, bottom and accent. Hair uses a. Hats use a and b for the
        /// two hat colors. Glasses use a for the frame and b for the lens, alpha included. Neckwear
        /// uses a. neck_default ends in _default, so Pick rejects it and the preset's neckwear
        /// stays.
        /// </summary>
        public static readonly CosmeticItem[] All =
        {
            I("outfit_default", CosmeticSlot.Outfit, "Own clothes", 0, 0, default, default, default, 0, "What you came to the island in."),
            I("outfit_hawaiian", CosmeticSlot.Outfit, "Hawaiian Shirt", 60, (int)OutfitPattern.Hawaiian, new Color(0.95f, 0.45f, 0.3f), new Color(0.75f, 0.68f, 0.5f), new Color(0.3f, 0.75f, 0.6f), SH, "Loud flowers and cargo shorts."),
            I("outfit_suit", CosmeticSlot.Outfit, "Black Suit", 150, (int)OutfitPattern.Solid, new Color(0.12f, 0.12f, 0.15f), new Color(0.12f, 0.12f, 0.15f), Color.white, LS, "For the high-roller tables."),
            I("outfit_sunset", CosmeticSlot.Outfit, "Sunset Tee", 80, (int)OutfitPattern.Gradient, new Color(1f, 0.6f, 0.3f), new Color(0.35f, 0.3f, 0.5f), new Color(0.9f, 0.3f, 0.5f), 0, "Orange fading into purple."),
            I("outfit_flannel", CosmeticSlot.Outfit, "Flannel", 70, (int)OutfitPattern.Plaid, new Color(0.7f, 0.15f, 0.12f), new Color(0.25f, 0.32f, 0.5f), new Color(0.1f, 0.1f, 0.1f), LS, "Red check and old jeans."),
            I("outfit_galaxy", CosmeticSlot.Outfit, "Galaxy Hoodie", 200, (int)OutfitPattern.Galaxy, new Color(0.2f, 0.1f, 0.4f), new Color(0.1f, 0.1f, 0.2f), new Color(0.6f, 0.8f, 1f), LS | HD, "Stars all over."),
            I("outfit_gold", CosmeticSlot.Outfit, "Gold Jacket", 400, (int)OutfitPattern.Solid, new Color(0.95f, 0.78f, 0.3f), new Color(0.2f, 0.18f, 0.12f), Color.white, 0, "Shine on."),

            I("hair_default", CosmeticSlot.Hair, "Own hair", 0, 0, default, default, default, 0, "As it grows."),
            I("hair_silver_buzz", CosmeticSlot.Hair, "Silver Buzz", 30, (int)HairStyle.Buzz, new Color(0.78f, 0.78f, 0.8f), default, default, 0, "Short and silver."),
            I("hair_brown_short", CosmeticSlot.Hair, "Brown Short", 20, (int)HairStyle.Short, new Color(0.35f, 0.22f, 0.12f), default, default, 0, "Neat and brown."),
            I("hair_blonde_ponytail", CosmeticSlot.Hair, "Blonde Ponytail", 35, (int)HairStyle.Ponytail, new Color(0.95f, 0.85f, 0.5f), default, default, 0, "Tied back for the wind."),
            I("hair_bald", CosmeticSlot.Hair, "Clean Shave", 15, (int)HairStyle.Bald, default, default, default, 0, "Nothing to comb."),
            I("hair_purple_afro", CosmeticSlot.Hair, "Purple Afro", 60, (int)HairStyle.Afro, new Color(0.55f, 0.25f, 0.75f), default, default, 0, "Big and purple."),
            I("hair_black_bun", CosmeticSlot.Hair, "Black Bun", 30, (int)HairStyle.Bun, new Color(0.08f, 0.07f, 0.07f), default, default, 0, "Up and out of the way."),

            I("hat_default", CosmeticSlot.Hat, "Own hat", 0, 0, default, default, default, 0, "Whatever you had on."),
            I("hat_none", CosmeticSlot.Hat, "No hat", 0, (int)HeadwearStyle.None, default, default, default, 0, "Bare head."),
            I("hat_crown", CosmeticSlot.Hat, "Crown", 300, (int)HeadwearStyle.Crown, new Color(0.95f, 0.78f, 0.25f), new Color(0.8f, 0.1f, 0.2f), default, 0, "Island royalty."),
            I("hat_tophat", CosmeticSlot.Hat, "Top Hat", 120, (int)HeadwearStyle.TopHat, new Color(0.08f, 0.08f, 0.09f), new Color(0.7f, 0.1f, 0.12f), default, 0, "Tall and proper."),
            I("hat_cap_red", CosmeticSlot.Hat, "Red Cap", 30, (int)HeadwearStyle.Cap, new Color(0.8f, 0.15f, 0.12f), Color.white, default, 0, "Brim forward."),
            I("hat_cowboy", CosmeticSlot.Hat, "Cowboy Hat", 80, (int)HeadwearStyle.Cowboy, new Color(0.5f, 0.33f, 0.18f), new Color(0.25f, 0.15f, 0.08f), default, 0, "Wide brim, dusty."),
            I("hat_headphones", CosmeticSlot.Hat, "Headphones", 90, (int)HeadwearStyle.Headphones, new Color(0.1f, 0.1f, 0.1f), new Color(0.9f, 0.2f, 0.5f), default, 0, "Music on."),

            I("glasses_default", CosmeticSlot.Glasses, "Own glasses", 0, 0, default, default, default, 0, "As you came."),
            I("glasses_none", CosmeticSlot.Glasses, "No glasses", 0, (int)GlassesStyle.None, default, default, default, 0, "Bare eyes."),
            I("glasses_heart", CosmeticSlot.Glasses, "Heart Shades", 45, (int)GlassesStyle.Heart, new Color(0.95f, 0.3f, 0.55f), new Color(0.9f, 0.2f, 0.45f, 0.7f), default, 0, "Love is in the air."),
            I("glasses_round", CosmeticSlot.Glasses, "Round Specs", 40, (int)GlassesStyle.Round, new Color(0.85f, 0.7f, 0.3f), new Color(0.85f, 0.9f, 1f, 0.3f), default, 0, "Thin gold rims."),
            I("glasses_aviator", CosmeticSlot.Glasses, "Aviators", 60, (int)GlassesStyle.Aviator, new Color(0.85f, 0.7f, 0.3f), new Color(0.15f, 0.12f, 0.1f, 0.85f), default, 0, "Pilot-grade."),
            I("glasses_star", CosmeticSlot.Glasses, "Star Shades", 55, (int)GlassesStyle.Star, new Color(0.95f, 0.85f, 0.2f), new Color(0.3f, 0.2f, 0.6f, 0.7f), default, 0, "Stage ready."),
            I("glasses_dark", CosmeticSlot.Glasses, "Dark Shades", 35, (int)GlassesStyle.Shades, new Color(0.05f, 0.05f, 0.05f), new Color(0.05f, 0.05f, 0.08f, 0.9f), default, 0, "Nobody sees your eyes."),

            I("neck_default", CosmeticSlot.Neck, "Nothing", 0, (int)NeckStyle.None, default, default, default, 0, "Bare neck."),
            I("neck_bowtie", CosmeticSlot.Neck, "Bow Tie", 40, (int)NeckStyle.Bowtie, new Color(0.75f, 0.1f, 0.12f), default, default, 0, "Dapper."),
            I("neck_chain", CosmeticSlot.Neck, "Gold Chain", 120, (int)NeckStyle.Chain, new Color(0.95f, 0.78f, 0.3f), default, default, 0, "Heavy links."),
            I("neck_lei", CosmeticSlot.Neck, "Flower Lei", 35, (int)NeckStyle.Lei, new Color(1f, 0.45f, 0.6f), default, default, 0, "Aloha."),
            I("neck_bandana", CosmeticSlot.Neck, "Bandana", 25, (int)NeckStyle.Bandana, new Color(0.8f, 0.15f, 0.15f), default, default, 0, "Knotted at the throat."),
            I("neck_pendant", CosmeticSlot.Neck, "Pendant", 90, (int)NeckStyle.Pendant, new Color(0.8f, 0.82f, 0.85f), default, default, 0, "A silver charm."),
        };

        /// <summary>
        /// Filled on the first lookup. If two items shared an id, the later one in All would win.
        /// </summary>
        static Dictionary<string, CosmeticItem> byId;

        /// <summary>
        /// Shorthand that keeps each catalogue entry on one line.
        /// </summary>
        static CosmeticItem I(string id, CosmeticSlot slot, string name, int price, int style, Color a, Color b, Color c, int flags, string blurb)
            => new CosmeticItem { id = id, slot = slot, name = name, price = price, style = style, a = a, b = b, c = c, flags = flags, blurb = blurb };

        static Dictionary<string, CosmeticItem> ById()
        {
            if (byId != null) return byId;
            byId = new Dictionary<string, CosmeticItem>();
            foreach (var item in All) byId[item.id] = item;
            return byId;
        }

        /// <summary>
        /// A null id is false rather than a lookup.
        /// </summary>
        public static bool Exists(string id) => id != null && ById().ContainsKey(id);

        /// <summary>An unknown or null id gives an empty item.</summary>
        public static CosmeticItem Get(string id) => id != null && ById().TryGetValue(id, out var item) ? item : default;

        /// <summary>
        /// An unknown id counts as not free, even though Get returns an empty item with price 0 for
        /// it.
        /// </summary>
        public static bool IsFree(string id) => Exists(id) && Get(id).price <= 0;

        /// <summary>
        /// Any slot not matched falls through to "Neckwear".
        /// </summary>
        public static string SlotLabel(CosmeticSlot slot)
        {
            switch (slot)
            {
                case CosmeticSlot.Outfit: return "Outfits";
                case CosmeticSlot.Hair: return "Hair";
                case CosmeticSlot.Hat: return "Hats";
                case CosmeticSlot.Glasses: return "Glasses";
                default: return "Neckwear";
            }
        }

        /// <summary>The preset's look with each worn item laid over its slot. Defaults, unknown ids
        /// and ids of another slot leave the preset's choice.</summary>
        public static AvatarLook Apply(AvatarPreset preset, string outfit, string hair, string hat, string glasses, string neck)
        {
            // Each slot is overwritten on its own, so unpicked slots keep the preset's choice.
            var look = AvatarPresets.ToLook(preset);
            if (Pick(outfit, CosmeticSlot.Outfit, out var o))
            {
                look.top = o.a; look.bottom = o.b; look.accent = o.c;
                // The flags replace the preset's: an outfit without LS turns long sleeves off even
                // if the preset had them.
                look.longSleeves = (o.flags & LS) != 0; look.shorts = (o.flags & SH) != 0; look.hood = (o.flags & HD) != 0;
            }
            if (Pick(hair, CosmeticSlot.Hair, out var h)) { look.hair = (HairStyle)h.style; look.hairColor = h.a; }
            // hat_none applies HeadwearStyle.None, which the rig's hat switch draws nothing for,
            // so it takes the hat off.
            if (Pick(hat, CosmeticSlot.Hat, out var t)) { look.hat = (HeadwearStyle)t.style; look.hatColor = t.a; look.hatColor2 = t.b; }
            if (Pick(glasses, CosmeticSlot.Glasses, out var g)) { look.glasses = (GlassesStyle)g.style; look.glassesColor = g.a; look.lensColor = g.b; }
            if (Pick(neck, CosmeticSlot.Neck, out var n)) { look.neck = (NeckStyle)n.style; look.neckColor = n.a; }
            return look;
        }

        /// <summary>
        /// Returns true only for a known id in the requested slot that does not end in _default.
        /// For example, "hat_crown" passed as the outfit fails the slot check, so the preset outfit
        /// stays.
        /// </summary>
        static bool Pick(string id, CosmeticSlot slot, out CosmeticItem item)
        {
            item = Get(id);
            return Exists(id) && item.slot == slot && !id.EndsWith("_default");
        }
    }
}
