using UnityEngine;

namespace WeedGame.Economy
{
    // The joint minigame's rolling tag: a joint's style and quality grade live in
    // its id. Format: "Strain#<style><grade>", e.g. "Purple#c1".
    public static class JointCraft
    {
        public const char Separator = '#';

        /// <summary>
        /// These arrays must stay in enum order, since Describe indexes them by (int)style and
        /// (int)grade.
        /// </summary>
        public static readonly string[] StyleNames = { "Classic cone", "Pinner", "Party cone" };
        public static readonly string[] StyleShort = { "cone", "pinner", "party cone" };
        public static readonly string[] StyleBlurbs =
        {
            "The all-rounder. Taper the weed toward the tip.",
            "Thin and quick. Even line, tight tuck - fiddly.",
            "Big and slow-burning. Lots of weed, a gentle tuck."
        };

        /// <summary>
        /// GradeNames is indexed by (int)grade. Tag writes that same int as a single digit and
        /// Parse accepts only 0 to 3, so the tag has room for four grades.
        /// </summary>
        public static readonly string[] GradeNames = { "Sloppy", "Decent", "Tight", "Perfect" };
        public static readonly Color[] GradeColors =
        {
            new Color(0.95f, 0.55f, 0.35f), new Color(0.9f, 0.88f, 0.7f),
            new Color(0.55f, 0.95f, 0.6f), new Color(1f, 0.85f, 0.3f)
        };

        public static float GramsFactor(RollStyle s) { return s == RollStyle.Party ? 1.6f : s == RollStyle.Pinner ? 0.6f : 1f; }

        public static Vector2 ModelScale(RollStyle s)
        {
            return s == RollStyle.Party ? new Vector2(1.4f, 1.16f) : s == RollStyle.Pinner ? new Vector2(0.7f, 0.94f) : Vector2.one;
        }

        // Party cones burn slower, pinners faster; well-tucked cones burn a touch slower too.
        public static float BurnFactor(RollStyle s, RollGrade g)
        {
            // The two factors multiply. A perfect party cone burns at 0.62 × 0.8 = 0.496, a sloppy
            // pinner at 1.45 × 1.15 ≈ 1.67.
            float style = s == RollStyle.Party ? 0.62f : s == RollStyle.Pinner ? 1.45f : 1f;
            float grade = g == RollGrade.Perfect ? 0.8f : g == RollGrade.Tight ? 0.9f : g == RollGrade.Sloppy ? 1.15f : 1f;
            return style * grade;
        }

        public const float CanoeBurn = 1.35f;

        // A bigger, tighter cone hits harder; a pinner and a sloppy roll hit weaker.
        public static float HitFactor(RollStyle s, RollGrade g)
        {
            // For example, a perfect party cone hits at 1.2 × 1.1 = 1.32 and a sloppy pinner at
            // 0.8 × 0.92 = 0.736.
            float style = s == RollStyle.Party ? 1.2f : s == RollStyle.Pinner ? 0.8f : 1f;
            float grade = g == RollGrade.Perfect ? 1.1f : g == RollGrade.Tight ? 1.05f : g == RollGrade.Sloppy ? 0.92f : 1f;
            return style * grade;
        }

        // Chance the joint canoes when lit: sloppy rolls often, decent ones rarely, better ones never.
        public static float CanoeChance(RollGrade g)
        {
            return g == RollGrade.Decent ? 0.06f : g == RollGrade.Sloppy ? 0.5f : 0f;
        }

        // Maps a rolling score to its grade.
        public static RollGrade GradeFor(float score)
        {
            // Thresholds are inclusive and checked from the top. A score of 0.86 is Perfect, 0.859
            // is Tight, and anything under 0.45, negatives included, is Sloppy.
            if (score >= 0.86f) return RollGrade.Perfect;
            if (score >= 0.68f) return RollGrade.Tight;
            if (score >= 0.45f) return RollGrade.Decent;
            return RollGrade.Sloppy;
        }

        // How the grade shows when the joint is smoked.
        public static string EffectLine(RollStyle s, RollGrade g)
        {
            if (g == RollGrade.Perfect) return "Burns slow and even, hits smooth.";
            if (g == RollGrade.Tight) return "Burns a little slower, hits a little smoother.";
            if (g == RollGrade.Sloppy) return "Might canoe when you light it...";
            return "Smokes just fine.";
        }

        public static string Tag(RollStyle s, RollGrade g)
        {
            // Classic is written as 'c', but Parse reads any letter other than 'p' or 'f' as
            // Classic.
            char c = s == RollStyle.Party ? 'f' : s == RollStyle.Pinner ? 'p' : 'c';
            // The grade is one digit, so a tight pinner gives "#p2".
            return Separator + c.ToString() + ((int)g);
        }

        public static void Parse(string jointId, out RollStyle style, out RollGrade grade)
        {
            // These defaults are what an untagged or malformed id reads as.
            style = RollStyle.Classic;
            grade = RollGrade.Decent;
            if (string.IsNullOrEmpty(jointId)) return;
            int i = jointId.IndexOf(Separator);
            // A separator with nothing after it keeps both defaults.
            if (i < 0 || i + 1 >= jointId.Length) return;
            char c = jointId[i + 1];
            style = c == 'p' ? RollStyle.Pinner : c == 'f' ? RollStyle.Party : RollStyle.Classic;
            if (i + 2 < jointId.Length)
            {
                int g = jointId[i + 2] - '0';
                if (g >= 0 && g <= 3) grade = (RollGrade)g;
            }
        }

        public static RollStyle StyleOf(string jointId) { RollStyle s; RollGrade g; Parse(jointId, out s, out g); return s; }
        public static RollGrade GradeOf(string jointId) { RollStyle s; RollGrade g; Parse(jointId, out s, out g); return g; }

        // "Perfect pinner" style label; empty when the id has no rolling tag.
        public static string Describe(string jointId)
        {
            // This check is needed because Parse reports Classic Decent for an untagged id, which
            // would label it "Decent cone".
            if (string.IsNullOrEmpty(jointId) || jointId.IndexOf(Separator) < 0) return string.Empty;
            RollStyle s; RollGrade g; Parse(jointId, out s, out g);
            return GradeNames[(int)g] + " " + StyleShort[(int)s];
        }
    }
}
