using System;
using System.Globalization;
using UnityEngine;

namespace WeedGame.Economy
{
    /// <summary>
    /// A joint's id. Grammar: Blend + [#style] + [@left] — e.g.
    /// "Blueberry+Purple#p1@0.62". Mix ids are the two strain ids sorted
    /// ordinally and joined with '+' (sorted so Purple+Blueberry and
    /// Blueberry+Purple are the same id); '@' is how much is left; '#' is the
    /// rolling tag (style + grade).
    /// </summary>
    public static class JointId
    {
        public const char MixSeparator = '+';
        public const char LeftSeparator = '@';

        public static string Make(string strainA, string strainB = null)
        {
            // A strain mixed with itself collapses to the plain strain id, never "Purple+Purple".
            if (string.IsNullOrEmpty(strainB) || strainB == strainA) return strainA;
            // Ordinal rather than culture comparison gives the same order on every machine, so
            // either argument order yields one id.
            return string.CompareOrdinal(strainA, strainB) <= 0 ? strainA + MixSeparator + strainB : strainB + MixSeparator + strainA;
        }

        public static string Make(string strainA, string strainB, RollStyle style, RollGrade grade)
        {
            return Make(strainA, strainB) + JointCraft.Tag(style, grade);
        }

        // Records how much of the joint is left. Nearly-whole joints stay plain.
        public static string WithLeft(string id, float left)
        {
            // Base drops any old '@' part, so calling this again replaces the amount instead of
            // appending another. The '#' tag is kept.
            string blend = Base(id);
            // This matches the 0.985 cutoff in Label, so a joint that would show as whole carries
            // no '@'.
            if (left >= 0.985f) return blend;
            return blend + LeftSeparator + Mathf.Clamp(left, 0.05f, 0.98f).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>The blend alone (no '@', no '#').</summary>
        public static string Blend(string id)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            int end = id.Length;
            int at = id.IndexOf(LeftSeparator);
            if (at >= 0) end = at;
            int hash = id.IndexOf(JointCraft.Separator);
            // The id is cut at whichever of '@' and '#' comes first, so the blend holds neither.
            if (hash >= 0 && hash < end) end = hash;
            return end == id.Length ? id : id.Substring(0, end);
        }

        /// <summary>The id without its '@' left part.</summary>
        public static string Base(string id)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            int at = id.IndexOf(LeftSeparator);
            return at < 0 ? id : id.Substring(0, at);
        }

        public static float Left(string id)
        {
            if (string.IsNullOrEmpty(id)) return 1f;
            int at = id.IndexOf(LeftSeparator);
            if (at < 0) return 1f;
            // An unparsable amount counts as a whole joint. Parsed values never drop below 0.05,
            // so a joint is never read as empty.
            return float.TryParse(id.Substring(at + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? Mathf.Clamp(value, 0.05f, 1f) : 1f;
        }

        public static bool IsMix(string id) { return !string.IsNullOrEmpty(id) && Blend(id).IndexOf(MixSeparator) >= 0; }

        public static void Strains(string id, out string strainA, out string strainB)
        {
            string blend = Blend(id);
            // This splits at the first '+'. Make only ever joins two strains.
            int at = blend.IndexOf(MixSeparator);
            if (at < 0) { strainA = blend; strainB = null; return; }
            strainA = blend.Substring(0, at);
            strainB = blend.Substring(at + 1);
        }

        /// <summary>Valid iff every named strain exists.</summary>
        public static bool Valid(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            Strains(id, out string a, out string b);
            return StrainDatabase.Exists(a) && (b == null || StrainDatabase.Exists(b));
        }

        /// <summary>
        /// The on-screen name: "Blueberry + Purple (perfect party cone, half left)".
        /// </summary>
        public static string Label(string id, bool withLeft = true)
        {
            Strains(id, out string a, out string b);
            string name = b == null ? a : a + " + " + b;
            string desc = JointCraft.Describe(id).ToLowerInvariant();
            string leftNote = null;
            if (withLeft)
            {
                float left = Left(id);
                if (left < 0.985f) leftNote = left > 0.7f ? "most of it left" : left > 0.4f ? "half left" : "a little left";
            }
            if (desc.Length == 0 && leftNote == null) return name;
            if (desc.Length == 0) return name + " (" + leftNote + ")";
            return name + " (" + desc + (leftNote != null ? ", " + leftNote : string.Empty) + ")";
        }
    }
}
