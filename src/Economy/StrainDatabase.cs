using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeedGame.Economy
{
    /// <summary>
    /// The six strains. Lifetime earnings unlock them for the dealer and the seed shelf; the rare
    /// heirloom is never sold as seed. Lookups never throw: an unknown id gives the first strain.
    /// </summary>
    public static class StrainDatabase
    {
        public static readonly StrainEffect[] All =
        {
            S("Blue Dream", "Hybrid", "Sweet and smooth, an easy all-day buzz.", 90f, 8f, 1.05f, new Color(0.45f, 0.60f, 0.95f), 20, 0),
            S("Blueberry", "Indica", "Fruity and mellow. You sink into the sand.", 110f, 10f, 0.92f, new Color(0.40f, 0.35f, 0.85f), 24, 150),
            S("Purple", "Indica", "Heavy and dreamy, made for the hammock.", 130f, 12f, 0.88f, new Color(0.62f, 0.30f, 0.75f), 28, 260),
            S("Island Haze", "Sativa", "Bright and buzzy: the island in high definition.", 100f, 14f, 1.12f, new Color(0.55f, 0.85f, 0.40f), 32, 330),
            S("Sunset Kush", "Hybrid", "A warm glow that lasts past sundown.", 140f, 16f, 1f, new Color(1f, 0.55f, 0.30f), 38, 400),
            S("Hattie's Heirloom", "Sativa", "An old family seed from next door. Strong, and rare.", 160f, 20f, 1.08f, new Color(0.90f, 0.75f, 0.30f), 45, 650, true),
        };

        static StrainEffect S(string id, string kind, string description, float highDuration, float fovBoost,
            float speed, Color tint, int price, int unlockAtEarned, bool rare = false) => new StrainEffect
        {
            strainId = id, kind = kind, description = description, highDuration = highDuration, fovBoost = fovBoost,
            speedMultiplier = speed, tintColor = tint, pricePerPurchase = price, unlockAtEarned = unlockAtEarned, rare = rare
        };

        static int IndexOf(string id) => string.IsNullOrEmpty(id) ? -1 : Array.FindIndex(All, s => s.strainId == id);

        /// <summary>True for a plain strain id in the catalogue.</summary>
        public static bool Exists(string id) => IndexOf(id) >= 0;

        /// <summary>
        /// Takes strain and joint ids ("A", "A+B", "A#p1@0.5"). A mix averages its two strains.
        /// </summary>
        public static StrainEffect Get(string id)
        {
            JointId.Strains(id, out string a, out string b);
            StrainEffect s = One(a);
            if (b == null) return s;
            StrainEffect t = One(b);
            return new StrainEffect
            {
                strainId = JointId.Make(s.strainId, t.strainId), kind = "Mix",
                description = "Half " + s.strainId + ", half " + t.strainId + ".",
                highDuration = (s.highDuration + t.highDuration) * 0.5f, fovBoost = (s.fovBoost + t.fovBoost) * 0.5f,
                speedMultiplier = (s.speedMultiplier + t.speedMultiplier) * 0.5f, tintColor = Color.Lerp(s.tintColor, t.tintColor, 0.5f),
                pricePerPurchase = (s.pricePerPurchase + t.pricePerPurchase + 1) / 2,
                unlockAtEarned = Mathf.Max(s.unlockAtEarned, t.unlockAtEarned), rare = s.rare || t.rare
            };
        }

        static StrainEffect One(string id) => All[Mathf.Max(0, IndexOf(id))];

        /// <summary>A seed costs what the dealer asks for an eighth.</summary>
        public static int SeedPrice(string id) => Get(id).pricePerPurchase;

        public static bool IsUnlocked(string id, int lifetimeEarned) => Exists(id) && lifetimeEarned >= Get(id).unlockAtEarned;

        /// <summary>Any strain unlocked at these lifetime earnings.</summary>
        public static string RandomStrainId(int lifetimeEarned)
        {
            var open = new List<string>();
            foreach (StrainEffect s in All) if (lifetimeEarned >= s.unlockAtEarned) open.Add(s.strainId);
            return open.Count > 0 ? open[UnityEngine.Random.Range(0, open.Count)] : All[0].strainId;
        }
    }
}
