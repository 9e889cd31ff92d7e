/*
 * Describes equipment items: each names its GearSlot, a price, a float value, two colours, a style
 * number, a glow toggle and a blurb.
 */
namespace WeedGame.Economy
{
    public enum GearSlot : int
    {
        /// <summary>
        /// Only Grinder sets a value, so the rest count up by one: Papers 1, Mat 2, Piece 3, Tray 4
        /// and Lighter 5.
        /// </summary>
        Grinder = 0,
        Papers,
        Mat,
        Piece,
        Tray,
        Lighter
    }

    public struct GearItem
    {
        public string id;
        public string name;
        public GearSlot slot;
        public int price;
        public float value;
        public UnityEngine.Color color, color2;
        public int style;
        public bool glow;
        public string blurb;
    }
}
