/*
 * Describes shop cosmetics: each item names the slot it fills, its price, a blurb, four colours, a
 * style number and bit flags.
 */
namespace WeedGame.Avatar
{
    public enum CosmeticSlot : int { Outfit = 0, Hair = 1, Hat = 2, Glasses = 3, Neck = 4 }

    public struct CosmeticItem
    {
        /// <summary>
        /// These are single-bit values for flags and can be ORed together; for example, LongSleeves
        /// | Hood gives 1 + 4 = 5.
        /// </summary>
        public const int LongSleeves = 1, Shorts = 2, Hood = 4, BottomPattern = 8;
        public string id, name;
        public CosmeticSlot slot;
        public int price;
        public string blurb;
        public UnityEngine.Color a, b, c, d;
        public int style;
        public int flags;
    }
}
