/*
 * Holds the tray geometry for one roll style. The constructor picks paper, crutch and rope sizes,
 * stroke count, tuck speed and pour time by style, and any style other than Pinner or Party gets
 * the middle set. Fixed tray spots are fields, and positions derived from the paper size are
 * computed properties. It also builds a target fill profile over 12 bins along the rope, and BinAt
 * maps an x position to its bin.
 */
using UnityEngine;
using WeedGame.Economy;

namespace WeedGame.Interaction.Tray
{
    /// <summary>
    /// Shared geometry for the rolling tray: sizes per roll style and fixed spots on the tray.
    /// Tray-local coordinates: x across, y up, z along.
    /// </summary>
    public class RollLayout
    {
        public readonly RollStyle style;

        public readonly float paperLength;
        public readonly float paperWidth;
        public readonly float crutchLength;
        public readonly float crutchRadius;
        public readonly float ropeR0;
        public readonly float ropeR1;

        public const float GrinderR = 0.028f;
        public const float BodyH = 0.028f;
        public const float LidH = 0.011f;

        public readonly Vector2 grinder = new Vector2(-0.100f, 0.035f);
        public readonly Vector2 lidRest = new Vector2(-0.108f, -0.045f);
        public readonly Vector2 cardRest = new Vector2(0.05f, -0.07f);

        public readonly Vector2 paperCenter = new Vector2(0.035f, 0f);

        public readonly float[] target;              // normalized bins (sums to 1)
        public readonly int strokesNeeded;
        public readonly float tuckMaxSpeed;
        public readonly float pourSeconds;

        public const int Bins = 12;
        /// <summary>
        /// For the default style, paperLength 0.090 gives PaperX0 = -0.010 and PaperX1 = 0.080, so
        /// RopeX0 = 0.009 and RopeX1 = 0.078.
        /// </summary>
        public float PaperX0 => paperCenter.x - paperLength * 0.5f;
        public float PaperX1 => paperCenter.x + paperLength * 0.5f;
        public float Crease => paperCenter.y;
        public float RopeX0 => PaperX0 + crutchLength;
        public float RopeX1 => PaperX1 - 0.002f;
        public const float GrindRing = 0.0406f;
        public const float CardLength = 0.05f;
        public const float LiftHeight = 0.05f;
        public const float LiftToward = -0.045f;
        public const float TwistRing = 0.016f;
        private const float JointModelCrutch = 0.019f;
        /// <summary>
        /// For the default style this is 0 + 0.0235 - 0.045 + 0.004 = -0.0175.
        /// </summary>
        public float GumZ => Crease + paperWidth * 0.5f + LiftToward + 0.004f;
        public Vector2 CrutchSpot => new Vector2(PaperX0 + crutchLength * 0.5f, Crease);
        /// <summary>
        /// Sits just past the paper's far end in x, at the paper's far edge in z.
        /// </summary>
        public Vector2 TipSpot => new Vector2(PaperX1 + 0.002f, Crease + paperWidth * 0.5f);
        public float LickPlaneY => LiftHeight + ropeR1 * 1.6f;

        public RollLayout(RollStyle s)
        {
            style = s;
            switch (s)
            {
                case RollStyle.Pinner:
                    paperLength = 0.078f; paperWidth = 0.040f;
                    crutchLength = 0.017f; crutchRadius = 0.0029f;
                    ropeR0 = 0.0024f; ropeR1 = 0.0034f; strokesNeeded = 4;
                    tuckMaxSpeed = 0.085f; pourSeconds = 5f;
                    break;
                case RollStyle.Party:
                    paperLength = 0.110f; paperWidth = 0.055f;
                    crutchLength = 0.022f; crutchRadius = 0.0046f;
                    ropeR0 = 0.0040f; ropeR1 = 0.0078f; strokesNeeded = 6;
                    tuckMaxSpeed = 0.135f; pourSeconds = 7f;
                    break;
                default:
                    paperLength = 0.090f; paperWidth = 0.047f;
                    crutchLength = JointModelCrutch; crutchRadius = 0.0037f;
                    ropeR0 = 0.0031f; ropeR1 = 0.0057f; strokesNeeded = 5;
                    tuckMaxSpeed = 0.105f; pourSeconds = 6f;
                    break;
            }
            // target fill rises linearly toward the tip; steeper for bigger rolls
            float top = s == RollStyle.Party ? 1.3f : s == RollStyle.Pinner ? 0f : 0.8f;
            target = new float[Bins];
            float total = 0f;
            for (int i = 0; i < Bins; i++)
            {
                float u = (i + 0.5f) / Bins;
                target[i] = Mathf.Lerp(1f - top * 0.5f, 1f - top * 0.5f + top, u);
                total += target[i];
            }
            for (int i = 0; i < Bins; i++) target[i] /= total;
        }

        public int BinAt(float x)
        {
            if (x < RopeX0 || x > RopeX1) return -1;
            // For the default style, x = 0.05 gives (0.041 / 0.069) * 12 ≈ 7.1, which is bin 7.
            // The clamp maps x exactly at RopeX1 into bin 11, and x outside the rope returns -1.
            return Mathf.Clamp((int)((x - RopeX0) / (RopeX1 - RopeX0) * Bins), 0, Bins - 1);
        }
    }
}
