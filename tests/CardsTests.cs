using System.Collections.Generic;
using System.Linq;
using WeedGame.Casino;
using Xunit;

namespace WeedGame.Tests
{
    /// <summary>Blackjack totals and naturals, the poker ranking and the shoe (Casino/Cards.cs).</summary>
    public class CardsTests
    {
        // "As" = ace of spades, "10h", "7d", "2c": index suit*13 + rank.
        static byte C(string s) => (byte)("cdhs".IndexOf(s[^1]) * 13 + System.Array.IndexOf(Cards.RankNames, s[..^1]));
        static List<byte> H(string cards) => cards.Split(' ').Select(C).ToList();
        static int Best(string cards) => Cards.BestHand(H(cards));

        [Fact]
        public void Blackjack_aces_count_eleven_until_that_busts()
        {
            Assert.Equal(17, Cards.BlackjackTotal(H("As 6d"), out bool soft)); Assert.True(soft);
            Assert.Equal(17, Cards.BlackjackTotal(H("As 6d Kc"), out soft)); Assert.False(soft);
            Assert.Equal(21, Cards.BlackjackTotal(H("As Ad 9c"), out soft)); Assert.True(soft);
            Assert.Equal(12, Cards.BlackjackTotal(H("As Ad Kc"), out soft)); Assert.False(soft);
            Assert.Equal(25, Cards.BlackjackTotal(H("Kh Qd 5c"), out soft)); Assert.False(soft);
            // A face-down card counts nothing.
            Assert.Equal(10, Cards.BlackjackTotal(new List<byte> { C("Jh"), Cards.None }, out _));
        }

        [Fact]
        public void Blackjack_natural_is_21_on_two_cards_only()
        {
            Assert.True(Cards.IsNatural(H("As Kd")));
            Assert.True(Cards.IsNatural(H("10c Ah")));
            Assert.False(Cards.IsNatural(H("As 5d 5c")));
            Assert.False(Cards.IsNatural(H("Ks Qd")));
        }

        [Fact]
        public void Poker_categories_rank_in_order()
        {
            string[] hands =
            {
                "2c 5d 9h Js Kc 3d 7h",   // high card
                "2c 2d 9h Js Kc 3d 7h",   // pair
                "2c 2d 9h 9s Kc 3d 7h",   // two pair
                "2c 2d 2h 9s Kc 3d 7h",   // trips
                "4c 5d 6h 7s 8c Kd 2h",   // straight
                "2h 5h 9h Jh Kh 3d 7c",   // flush
                "2c 2d 2h 9s 9c 3d 7h",   // full house
                "2c 2d 2h 2s Kc 3d 7h",   // quads
                "4h 5h 6h 7h 8h Kd 2c",   // straight flush
            };
            int prev = -1;
            for (int cat = 0; cat < hands.Length; cat++)
            {
                int s = Best(hands[cat]);
                Assert.Equal(cat, Cards.Category(s));
                Assert.True(s > prev, hands[cat]);
                prev = s;
            }
        }

        [Fact]
        public void Poker_wheel_is_the_lowest_straight_and_no_wrap_around()
        {
            int wheel = Best("As 2d 3h 4c 5s");
            Assert.Equal(4, Cards.Category(wheel));
            Assert.True(Best("2d 3h 4c 5s 6d") > wheel);
            Assert.True(Best("10d Jh Qc Ks As") > Best("9d 10h Jc Qs Kd"));
            Assert.Equal(0, Cards.Category(Best("Qd Kh Ac 2s 3d")));
        }

        [Fact]
        public void Poker_kickers_break_ties_and_equal_hands_tie()
        {
            Assert.True(Best("Ah Ad Kc 7s 4d") > Best("As Ac Qh 7d 4c"));           // pair: kicker
            Assert.True(Best("Kh Kd 5c 5s 9d") > Best("Ks Kc 4h 4d Ad"));           // two pair: second pair before kicker
            Assert.True(Best("Kh Kd 5c 5s 9d") > Best("Ks Kc 5h 5d 8d"));           // two pair: then kicker
            Assert.True(Best("8h 8d 8c 2s 2d") > Best("7s 7c 7h As Ad"));           // full house: trips first
            Assert.True(Best("Ah Jh 9h 6h 3h") > Best("Ad Jd 9d 6d 2d"));           // flush: last card
            Assert.Equal(Best("Ah Kd 9c 7s 4d"), Best("As Kc 9h 7d 4c"));           // same ranks tie
            // The board plays for both: hole cards below it do not count.
            Assert.Equal(Best("2c 3d As Ks Qs Js 10s"), Best("4h 7d As Ks Qs Js 10s"));
        }

        [Fact]
        public void Poker_best_hand_takes_the_best_five_of_seven()
        {
            // Holds both a straight (5-9) and a flush in hearts: the flush counts.
            Assert.Equal(5, Cards.Category(Best("5h 6h 7c 8h 9d Kh 2h")));
            Assert.Equal(-1, Cards.BestHand(H("As Ks Qs Js")));
        }

        [Fact]
        public void Equity_splits_ties_and_counts_a_lock_as_a_win()
        {
            var rng = new System.Random(1);
            var royal = H("Qs Js 10s");
            Assert.Equal(1f, Cards.Equity(C("As"), C("Ks"), royal, 3, 200, rng));
            // Royal flush on the board: everyone ties, one opponent halves it.
            Assert.Equal(0.5f, Cards.Equity(C("2c"), C("7d"), H("As Ks Qs Js 10s"), 1, 200, rng));
            Assert.Equal(1f, Cards.Equity(C("2c"), C("7d"), royal, 0, 10, rng));
        }

        [Fact]
        public void Shoe_deals_each_card_once_per_deck_and_a_seed_repeats()
        {
            var a = new Cards.Shoe(2, 7);
            var b = new Cards.Shoe(2, 7);
            var dealt = Enumerable.Range(0, 104).Select(_ => a.Draw()).ToList();
            Assert.Equal(dealt, Enumerable.Range(0, 104).Select(_ => b.Draw()));
            Assert.All(dealt.GroupBy(c => c), g => Assert.Equal(2, g.Count()));
            Assert.Equal(52, dealt.Distinct().Count());
        }
    }
}
