/*
 * Holds the setup for a joint-rolling session and its live state. RollStart carries strains,
 * style, gear and colours, and RollState tracks the current step with each step's progress values
 * and the final grade and score.
 */
namespace WeedGame.Interaction.Tray
{
    public struct RollStart
    {
        public string strainA, strainB;
        public byte style;
        public string grinder, tray;
        public UnityEngine.Color paper;
        public bool hasMat;
        public UnityEngine.Color mat, skin, sleeve;
    }

    public enum RollStep : byte
    {
        /// <summary>
        /// These steps are numbered implicitly from Grind at 0 to Done at 6.
        /// </summary>
        Grind, Crutch, Sprinkle, Roll, Lick, Twist, Done
    }

    public struct RollState
    {
        /// <summary>
        /// Holds a RollStep cast to byte, so 0 is Grind and 6 is Done.
        /// </summary>
        public byte step;
        public byte phase;
        public byte style;   // RollStyle

        public bool held;
        public UnityEngine.Vector2 cursor;

        public float lidAngle;
        public float ground;
        public float card;
        public UnityEngine.Vector3 crutch;
        public bool crutchPlaced, carrying;
        public float pourLeft;
        public bool pouring;
        /// <summary>
        /// The array starts null in a default RollState.
        /// </summary>
        public byte[] bins;
        public float spill;

        public float rolled, pack, lickT;
        public ushort wet;

        public float twist;
        public float twistAngle;

        /// <summary>
        /// Both are bytes, so each holds 0 to 255.
        /// </summary>
        public byte grade, score;
    }
}
