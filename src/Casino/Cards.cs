using UnityEngine;
using Random = System.Random;

namespace WeedGame.Casino
{
    /// <summary>Card indexing plus the hand evaluators the casino games share. Pure data.</summary>
    public static class Cards
    {
        /// <summary>
        /// Marks a face-down or absent card. It lies outside 0..51, and Name prints "??" for it.
        /// </summary>
        public const byte None = 255;
        public static readonly string[] RankNames = { "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "A" };
        public static readonly string[] SuitGlyphs = { "♣", "♦", "♥", "♠" };   // clubs, diamonds, hearts, spades
        public static readonly string[] HandNames = { "High card", "Pair", "Two pair", "Three of a kind", "Straight", "Flush",
            "Full house", "Four of a kind", "Straight flush" };

        /// <summary>
        /// A card index is suit*13 + rank, 0..51; e.g. 25 is rank 12 (A) of suit 1 (♦).
        /// </summary>
        public static int Rank(byte c) => c % 13;   // 0..12  (2 .. A)
        public static int Suit(byte c) => c / 13;
        public static bool IsRed(byte c) { int s = Suit(c); return s == 1 || s == 2; }
        public static string Name(byte c) => c == None ? "??" : RankNames[Rank(c)] + SuitGlyphs[Suit(c)];
        public static Color Ink(byte c) => IsRed(c) ? new Color(0.78f, 0.10f, 0.12f) : new Color(0.08f, 0.08f, 0.10f);

        /// <summary>A freshly shuffled shoe, dealt from the top.</summary>
        public class Shoe
        {
            readonly System.Collections.Generic.List<byte> cards = new System.Collections.Generic.List<byte>();
            readonly int decks;
            readonly Random rng;
            int next;

            /// <summary>
            /// Decks are clamped to at least one; the same seed always yields the same order.
            /// </summary>
            public Shoe(int decks, int seed)
            {
                this.decks = Mathf.Max(1, decks);
                rng = new Random(seed);
                Shuffle();
            }

            public void Shuffle()
            {
                cards.Clear();
                // Every index appears once per deck before the Fisher-Yates pass.
                for (int d = 0; d < decks; d++) for (byte c = 0; c < 52; c++) cards.Add(c);
                for (int i = cards.Count - 1; i > 0; i--)
                {
                    int j = rng.Next(i + 1);
                    (cards[i], cards[j]) = (cards[j], cards[i]);
                }
                next = 0;
            }

            public float Used => cards.Count == 0 ? 1f : (float)next / cards.Count;
            /// <summary>
            /// Drawing past the end reshuffles, so Draw never runs out.
            /// </summary>
            public byte Draw() { if (next >= cards.Count) Shuffle(); return cards[next++]; }
        }

        /// <summary>Blackjack hand value; <paramref name="soft"/> reports whether an ace is counted as 11.</summary>
        public static int BlackjackTotal(System.Collections.Generic.IList<byte> hand, out bool soft)
        {
            // Aces start at 11 and drop to 1 one at a time while over 21; e.g. A,A,9 is 31, then
            // 21 with one ace still 11, so soft. Ranks 8..11 count 10.
            int total = 0, aces = 0;
            foreach (byte c in hand)
            {
                if (c == None) continue;
                int r = Rank(c);
                if (r == 12) { aces++; total += 11; }
                else total += r >= 8 ? 10 : r + 2;
            }
            while (total > 21 && aces > 0) { total -= 10; aces--; }
            soft = aces > 0;
            return total;
        }

        public static bool IsNatural(System.Collections.Generic.IList<byte> hand) => hand.Count == 2 && BlackjackTotal(hand, out _) == 21;

        /// <summary>
        /// Poker hand strength as an int; comparable directly. Category in the top bits,
        /// then the five kickers: (cat &lt;&lt; 20) | (c1 &lt;&lt; 16) | (c2 &lt;&lt; 12) | (c3 &lt;&lt; 8) | (c4 &lt;&lt; 4) | c5.
        /// </summary>
        public static int Category(int score) => score >> 20;

        /// <summary>
        /// Shared scratch for Score5, so BestHand must not run on several threads at once.
        /// </summary>
        static readonly int[] counts = new int[13];

        /// <summary>Best five-card hand out of any number of cards.</summary>
        public static int BestHand(System.Collections.Generic.IList<byte> cards)
        {
            // Tries every five-card subset (21 for seven cards); fewer than five cards returns -1.
            int n = cards.Count, best = -1;
            var five = new byte[5];
            for (int a = 0; a < n; a++)
                for (int b = a + 1; b < n; b++)
                    for (int c = b + 1; c < n; c++)
                        for (int d = c + 1; d < n; d++)
                            for (int e = d + 1; e < n; e++)
                            {
                                five[0] = cards[a]; five[1] = cards[b]; five[2] = cards[c]; five[3] = cards[d]; five[4] = cards[e];
                                int s = Score5(five);
                                if (s > best) best = s;
                            }
            return best;
        }

        static int Score5(byte[] h)
        {
            System.Array.Clear(counts, 0, 13);
            bool flush = true;
            int suit = Suit(h[0]), rankMask = 0;
            for (int i = 0; i < 5; i++)
            {
                int r = Rank(h[i]);
                counts[r]++;
                rankMask |= 1 << r;
                if (Suit(h[i]) != suit) flush = false;
            }

            // Straight: five consecutive ranks, or A-2-3-4-5 ("wheel", top card 3).
            int straightTop = -1;
            if (BitCount(rankMask) == 5)
            {
                for (int top = 12; top >= 4; top--)
                {
                    // For example, top 12 tests bits 8..12 (10 through A).
                    int window = 0b11111 << (top - 4);
                    if ((rankMask & window) == window) { straightTop = top; break; }
                }
                // Top 3 ranks the wheel just below a six-high straight (top 4).
                if (straightTop < 0 && rankMask == 0b1000000001111) straightTop = 3; // 5,4,3,2,A
            }

            // Group ranks by how many copies: quads, trips/pairs, kickers.
            int p1 = -1, p2 = -1, k1 = -1, k2 = -1, k3 = -1;
            int count1 = 0, count2 = 0;
            // Counts are scanned high to low, so p1 is the highest rank with the most copies; e.g.
            // 8,8,8,K,K gives p1=8 (count1=3), p2=K (count2=2).
            for (int count = 4; count >= 1; count--)
                for (int r = 12; r >= 0; r--)
                    if (counts[r] == count)
                    {
                        if (p1 < 0) { p1 = r; count1 = count; }
                        else if (p2 < 0) { p2 = r; count2 = count; }
                        else if (k1 < 0) k1 = r;
                        else if (k2 < 0) k2 = r;
                        else k3 = r;
                    }

            int cat;
            // Straights are packed by top card only, since the other ranks follow from it.
            if (straightTop >= 0 && flush) return Pack(8, straightTop);
            if (count1 == 4) cat = 7;                 // quads, kicker p2
            else if (count1 == 3 && count2 == 2) cat = 6; // full house
            else if (flush) cat = 5;
            else if (straightTop >= 0) return Pack(4, straightTop);
            else if (count1 == 3) cat = 3;            // three of a kind, kickers p2 k1
            else if (count1 == 2 && count2 == 2) cat = 2; // two pair
            else if (count1 == 2) cat = 1;            // pair
            else cat = 0;                          // high card
            return Pack(cat, p1, p2, k1, k2, k3);
        }

        /// <summary>
        /// Unused slots clamp to 0. Each 4-bit field holds a rank 0..12, and the category sits
        /// above bit 20, so it dominates the comparison.
        /// </summary>
        static int Pack(int cat, int a, int b = -1, int c = -1, int d = -1, int e = -1)
            => (cat << 20) | (Mathf.Max(a, 0) << 16) | (Mathf.Max(b, 0) << 12) | (Mathf.Max(c, 0) << 8) | (Mathf.Max(d, 0) << 4) | Mathf.Max(e, 0);

        static int BitCount(int v) { int n = 0; while (v != 0) { v &= v - 1; n++; } return n; }

        /// <summary>0..1 strength guess of two hole cards before the flop.</summary>
        public static float Preflop(byte a, byte b)
        {
            int ra = Rank(a), rb = Rank(b), hi = Mathf.Max(ra, rb), lo = Mathf.Min(ra, rb);
            // Example: A-K offsuit gives 23/24*0.55 ≈ 0.527, plus 0.04 connector and 0.08 broadway
            // ≈ 0.647.
            float v = (hi + lo) / 24f * 0.55f;
            // A pair replaces the base with 0.5..1.0 by rank; later bonuses still add and are
            // clamped.
            if (ra == rb) v = 0.5f + ra / 12f * 0.5f;            // pair
            if (Suit(a) == Suit(b)) v += 0.08f;                   // suited
            int gap = hi - lo;
            if (ra != rb && gap <= 2) v += 0.06f - gap * 0.02f;   // connector bonus
            if (hi >= 10) v += 0.08f;                             // broadway
            return Mathf.Clamp01(v);
        }

        /// <summary>
        /// Monte Carlo equity: probability that <paramref name="h0"/>/<paramref name="h1"/> beats every opponent
        /// holding a random pair, given the known <paramref name="board"/> (0-5 cards, rest unknown).
        /// </summary>
        public static float Equity(byte h0, byte h1, System.Collections.Generic.IList<byte> board, int opponents, int iterations, Random rng)
        {
            // No opponents counts as a certain win.
            if (opponents <= 0) return 1f;
            var used = new bool[52];
            // Hole and board cards must be 0..51; None entries on the board are skipped.
            used[h0] = used[h1] = true;
            foreach (byte c in board) if (c != None) used[c] = true;
            var deck = new System.Collections.Generic.List<byte>(52);
            for (int c = 0; c < 52; c++) if (!used[c]) deck.Add((byte)c);

            int known = 0;
            foreach (byte c in board) if (c != None) known++;
            var seven = new System.Collections.Generic.List<byte>(7);
            var all = new System.Collections.Generic.List<byte>(5);
            float wins = 0f;
            var d = new byte[deck.Count];

            for (int it = 0; it < iterations; it++)
            {
                deck.CopyTo(d);
                // Partial Fisher-Yates: only the cards we need for this runout and the opponents.
                int need = (5 - known) + opponents * 2;
                for (int i = 0; i < need && i < d.Length; i++)
                {
                    int j = i + rng.Next(d.Length - i);
                    (d[i], d[j]) = (d[j], d[i]);
                }
                int p = 0;
                all.Clear();
                foreach (byte c in board) if (c != None) all.Add(c);
                while (all.Count < 5) all.Add(d[p++]);

                seven.Clear();
                seven.Add(h0); seven.Add(h1); seven.AddRange(all);
                int mine = BestHand(seven);

                bool beaten = false;
                int ties = 0;
                for (int o = 0; o < opponents; o++)
                {
                    seven.Clear();
                    seven.Add(d[p++]); seven.Add(d[p++]); seven.AddRange(all);
                    int theirs = BestHand(seven);
                    if (theirs > mine) { beaten = true; break; }
                    if (theirs == mine) ties++;
                }
                // Ties split the win: tying two opponents counts 1/3, and any better opponent
                // scores 0.
                if (!beaten) wins += ties > 0 ? 1f / (ties + 1) : 1f;
            }
            // Iterations must be positive; zero gives NaN.
            return wins / iterations;
        }
    }
}
