using UnityEngine;

namespace WeedGame.Casino
{
    /// <summary>
    /// The Lucky Tide slot's 16 symbols, from the commonest (0) to TIDE (15): their weights, the
    /// pay table and the printed reel strip. About 92% comes back in line wins, plus the jackpot.
    /// </summary>
    public static class SlotSymbols
    {
        static readonly int[] Weight = { 16, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 4, 3, 3, 3 };
        // Times the bet for three alike (three TIDE: -1, the jackpot) and for two alike on any reels.
        static readonly int[] Three = { 10, 12, 15, 18, 20, 25, 30, 40, 50, 60, 80, 100, 150, 200, 250, -1 };
        static readonly int[] Two = { 3, 3, 3, 3, 3, 3, 4, 4, 5, 5, 6, 6, 8, 8, 10, 15 };

        /// <summary>Every symbol once, the four commonest twice: 20 faces of 18° on each drum.</summary>
        public static readonly int[] Strip = { 0, 8, 1, 12, 4, 15, 2, 9, 5, 13, 0, 6, 10, 3, 14, 1, 7, 11, 2, 3 };

        public static int Roll(System.Random rng)
        {
            int total = 0;
            foreach (int w in Weight) total += w;
            int r = rng.Next(total);
            for (int s = 0; s < Weight.Length; s++)
                if ((r -= Weight[s]) < 0) return s;
            return 0;
        }

        /// <summary>0 no win, &gt; 0 the bet times this, &lt; 0 the jackpot.</summary>
        public static int Multiplier(int a, int b, int c)
        {
            if (a == b && b == c) return Three[a];
            if (a == b || a == c) return Two[a];
            return b == c ? Two[b] : 0;
        }

        /// <summary>Where a symbol sits on the strip; each reel starts its search elsewhere, so
        /// the twice-printed symbols land on different faces across the reels.</summary>
        public static int StripIndexOf(int symbol, int reel)
        {
            for (int k = 0; k < Strip.Length; k++)
            {
                int i = (k + reel * 7) % Strip.Length;
                if (Strip[i] == symbol) return i;
            }
            return 0;
        }

        static Texture2D atlas;
        /// <summary>The symbol art, one cell per symbol left to right (a blank placeholder).</summary>
        public static Texture Atlas => atlas != null ? atlas : (atlas = new Texture2D(Weight.Length * 16, 16) { name = "SlotSymbols" });

        public static Rect Uv(int symbol) => new Rect(symbol / (float)Weight.Length, 0f, 1f / Weight.Length, 1f);
    }
}
