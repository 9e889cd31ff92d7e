/*
 * Holds the gear catalogue as a fixed table built through G, with six slots, each having one free
 * starter (price 0) and one priced upgrade. Every lookup goes through IndexOf's linear search by
 * id; Get falls back to a fresh empty item instead of throwing, and IsDefault and ForSale split
 * the table by price. SlotLabel gives the shop heading for a slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeedGame.Economy
{
    /// <summary>
    /// The smoking gear. Each slot has a free starter item every player owns (price 0) and one
    /// upgrade for sale. An unknown id gives an empty item.
    /// </summary>
    public static class GearDatabase
    {
        /// <summary>
        /// Ids must be unique: IndexOf takes the first match, so a repeated id would hide the later
        /// entry.
        /// </summary>
        public static readonly GearItem[] All =
        {
            G("grinder_tin", "Tin grinder", GearSlot.Grinder, 0, 0.25f, new Color(0.72f, 0.72f, 0.70f), new Color(0.55f, 0.55f, 0.52f), 0, "Dented, but it grinds."),
            G("grinder_steel", "Big steel grinder", GearSlot.Grinder, 35, 0.4f, new Color(0.80f, 0.82f, 0.85f), new Color(0.16f, 0.60f, 0.57f), 2, "Deep teeth, fewer twists."),
            G("papers_classic", "Classic papers", GearSlot.Papers, 0, 0.5f, new Color(0.96f, 0.94f, 0.86f), new Color(0.85f, 0.80f, 0.70f), 0, "Plain white papers."),
            G("papers_slim", "Slim papers", GearSlot.Papers, 12, 0.35f, new Color(0.93f, 0.88f, 0.74f), new Color(0.80f, 0.72f, 0.55f), 0, "Thin unbleached papers that need less weed."),
            G("mat_none", "Bare table", GearSlot.Mat, 0, 1f, new Color(0.60f, 0.45f, 0.30f), new Color(0.50f, 0.38f, 0.25f), 0, "No mat at all."),
            G("mat_silicone", "Silicone mat", GearSlot.Mat, 20, 1.6f, new Color(0.36f, 0.66f, 0.36f), new Color(0.25f, 0.50f, 0.28f), 0, "Grippy, so you roll faster."),
            G("piece_none", "No bong", GearSlot.Piece, 0, 0f, new Color(0.5f, 0.5f, 0.5f), new Color(0.5f, 0.5f, 0.5f), 0, "Joints only."),
            G("bong_galaxy", "Galaxy bong", GearSlot.Piece, 60, 1.5f, new Color(0.25f, 0.20f, 0.55f), new Color(0.85f, 0.50f, 1f), 0, "Swirling glass. [B] rips a big hit.", true),
            G("tray_none", "No tray", GearSlot.Tray, 0, 0f, new Color(0.6f, 0.6f, 0.6f), new Color(0.6f, 0.6f, 0.6f), 0, "Roll straight on the table."),
            G("tray_marble", "Marble tray", GearSlot.Tray, 40, 0.1f, new Color(0.92f, 0.91f, 0.88f), new Color(0.78f, 0.66f, 0.40f), 0, "Cool stone with a brass rim; nothing gets lost."),
            G("lighter_bic", "Plastic lighter", GearSlot.Lighter, 0, 1f, new Color(0.95f, 0.38f, 0.45f), new Color(0.3f, 0.3f, 0.3f), 0, "It lights."),
            G("lighter_zippo", "Flip lighter", GearSlot.Lighter, 30, 1.3f, new Color(0.78f, 0.78f, 0.80f), new Color(0.86f, 0.42f, 0.16f), 0, "A steady flame that burns joints slower."),
        };

        /// <summary>
        /// Only the galaxy bong passes glow; every other entry keeps the false default.
        /// </summary>
        static GearItem G(string id, string name, GearSlot slot, int price, float value, Color color, Color color2,
            int style, string blurb, bool glow = false) => new GearItem
        {
            id = id, name = name, slot = slot, price = price, value = value, color = color, color2 = color2,
            style = style, glow = glow, blurb = blurb
        };

        /// <summary>
        /// Null and empty ids return -1 before any search, so they count as unknown.
        /// </summary>
        static int IndexOf(string id) => string.IsNullOrEmpty(id) ? -1 : Array.FindIndex(All, g => g.id == id);

        public static bool Exists(string id) => IndexOf(id) >= 0;

        public static GearItem Get(string id)
        {
            int i = IndexOf(id);
            // An unknown id yields a newly constructed GearItem rather than null, so callers can
            // read its fields without a check.
            return i >= 0 ? All[i] : new GearItem();
        }

        /// <summary>The free starter items, owned without being bought.</summary>
        public static bool IsDefault(string id) => Exists(id) && Get(id).price == 0;

        /// <summary>
        /// Skipping price 0 keeps the starters off the shelf; with this table each slot yields
        /// exactly one item, in table order.
        /// </summary>
        public static List<GearItem> ForSale(GearSlot slot)
        {
            // A new list on every call, so callers may change it without touching All.
            var list = new List<GearItem>();
            foreach (GearItem g in All) if (g.slot == slot && g.price > 0) list.Add(g);
            return list;
        }

        /// <summary>
        /// The default arm names Lighters, so any slot value not listed above also reads as
        /// "Lighters".
        /// </summary>
        public static string SlotLabel(GearSlot slot) => slot switch
        {
            GearSlot.Grinder => "Grinders",
            GearSlot.Papers => "Papers",
            GearSlot.Mat => "Mats",
            GearSlot.Piece => "Bongs",
            GearSlot.Tray => "Trays",
            _ => "Lighters"
        };
    }
}
