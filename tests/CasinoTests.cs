/*
 * Drives the casino games end to end on a hosted run: a helper docks the boat, funds the wallet
 * and pre-earns the cash-paying trophies, then the player walks up to a game and presses E to join
 * it. Slots, blackjack, roulette and poker each take real bets through the game objects, and
 * wallet, pot and seat state are compared against hand-computed payouts; blackjack stacks its shoe
 * by reflection so every deal is known. The last test leaves the director on its schedule, steps
 * the shared clock through each boat state, then feeds the jackpots and checks they survive a
 * restart through Casino.json.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Casino;
using WeedGame.Economy;
using WeedGame.Player;
using WeedGame.World;
using Xunit;

namespace WeedGame.Tests
{
    /// <summary>The casino boat in host's scene, docked through the director's
    /// test mode 1 unless the schedule itself is under test.</summary>
    public class CasinoTests
    {
        /// <summary>
        /// Hosts a run with the director forced into the docked mode, so the tables are open
        /// whatever the clock says, and gives $1000 to bet with.
        /// </summary>
        static GameRun Docked(out PlayerEconomy wallet)
        {
            var run = GameRun.Start().Host();
            CasinoDirector.Instance.ServerSetMode(CasinoSchedule.ModeDocked);
            wallet = run.Get<PlayerEconomy>();
            wallet.ServerAddMoney(1000);
            foreach (var trophy in new[] { StatKey.CasinoWagered, StatKey.BlackjackNaturals, StatKey.RouletteStraightWins })
                run.Get<PlayerStats>().ServerAdd(trophy, 1);   // their first-time trophies pay cash: out of the way
            run.Frames(2);
            return run;
        }

        /// <summary>
        /// Takes the first non-VIP instance of a game type, in no set order, so tests get an
        /// ordinary table rather than a VIP one.
        /// </summary>
        static T Game<T>() where T : CasinoGame => Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(g => !g.Vip);

        /// <summary>Stands at a point of the game's own frame, looks at another and presses [E].</summary>
        static void Join(GameRun run, CasinoGame game, Vector3 stand, Vector3 look)
        {
            // Stand and look points are in the game's local frame, so the same offsets work
            // wherever the game is placed; the prompt check fails fast when the stance misses the
            // interaction.
            run.StandAt(game.transform.TransformPoint(stand), game.transform.TransformPoint(look));
            Assert.StartsWith("[E] ", PlayerInteractor.Local.CurrentPrompt);
            run.Press(Key.E);
            Assert.Same(game, CasinoGame.LocalSession);
        }

        [Fact]
        public void Slots_take_the_bet_land_the_reels_pay_after_the_spin_and_feed_the_jackpot()
        {
            using var run = Docked(out var wallet);
            var slot = Game<SlotMachine>();
            var director = CasinoDirector.Instance;
            Join(run, slot, new Vector3(0f, 0.05f, 1.3f), new Vector3(0f, 1.1f, 0f));
            // Joining also records the local player's net id as the slot's player.
            Assert.Equal(PlayerInteractor.Local.netId, slot.Player);

            int won = 0;
            // Spins up to 80 times and stops at the first paying spin; each round re-checks the
            // debit, the jackpot feed, where the reels land and the payout.
            for (int spin = 0; spin < 80 && won == 0; spin++)
            {
                // Snapshot before the spin, so every check below compares against this spin alone.
                int money = wallet.Money, pot = director.Jackpot(false), count = slot.SpinCount;
                run.Click(run.FindButton("5"));   // the $5 chip of SlotsUI
                Assert.Equal(count + 1, slot.SpinCount);
                Assert.Equal(money - 5, wallet.Money);
                int mult = SlotSymbols.Multiplier(slot.Reel(0), slot.Reel(1), slot.Reel(2));
                // A negative multiplier skips the pot check, so only spins with a multiplier of 0
                // or more are held to the $1 feed.
                if (mult >= 0) Assert.Equal(pot + 1, director.Jackpot(false));   // 3% of $5, at least $1
                run.Seconds(1f);
                Assert.Equal(money - 5, wallet.Money);                           // nothing paid while the reels turn
                // Together with the second already waited, this passes SpinSeconds + 0.1 s, just
                // past the end of the spin.
                run.Seconds(SlotMachine.SpinSeconds - 0.9f);
                for (int i = 0; i < 3; i++)
                {
                    // Each reel's target angle is its symbol's strip index times 360 / strip
                    // length degrees about X; for instance index 3 of a 12-stop strip gives 90°.
                    float at = SlotSymbols.StripIndexOf(slot.Reel(i), i) * 360f / SlotSymbols.Strip.Length;
                    // The absolute dot product treats q and −q as the same orientation; 0.9999
                    // allows only float drift.
                    Assert.True(Mathf.Abs(Quaternion.Dot(slot.transform.Find("Visual/Reel" + i).localRotation, Quaternion.Euler(at, 0f, 0f))) > 0.9999f);
                }
                // A positive multiplier pays stake × multiplier, e.g. 5 × 4 = $20.
                if (mult > 0) Assert.Equal(5 * mult, slot.LastWin);
                // Whatever the outcome, the wallet ends at the pre-spin balance minus the stake
                // plus LastWin, which is 0 when nothing is won.
                Assert.Equal(money - 5 + slot.LastWin, wallet.Money);
                won = slot.LastWin;
            }
            Assert.True(won > 0);
            Assert.True(run.Shows("You win " + CasinoUI.Money(won) + " on $5!"));
            // Only the sign object named exactly JackpotSign is checked; one of its text meshes
            // must show the main pot as formatted by CasinoUI.Money.
            var sign = Object.FindObjectsByType<JackpotSign>(FindObjectsSortMode.None).Single(s => s.name == "JackpotSign");
            Assert.Contains(sign.GetComponentsInChildren<TextMesh>(), t => t.text == CasinoUI.Money(director.Jackpot(false)));

            // Spends all but $3, so the next spin request is refused with no spin counted, no
            // money moved and a shortage notice.
            wallet.ServerTrySpend(wallet.Money - 3);
            int spins = slot.SpinCount;
            slot.RequestSpin(2);
            Assert.Equal(spins, slot.SpinCount);
            Assert.Equal(3, wallet.Money);
            Assert.Equal("Not enough cash for that bet.", HudNotice.History[^1]);
        }

        [Fact]
        public void Blackjack_pays_a_natural_3_to_2_takes_a_bust_and_returns_a_push()
        {
            using var run = Docked(out var wallet);
            var table = Game<BlackjackTable>();
            // The stand point is by seat 1 in the table's frame; MySeat then gives the joined
            // seat's index.
            Join(run, table, BlackjackTable.SeatLocal(1, 1.9f), new Vector3(0f, 0.8f, 0.6f));
            int seat = table.MySeat();
            Assert.True(seat >= 0);
            // Cards: rank + 13 x suit, ranks 0 = 2 .. 8 = 10, 11 = K, 12 = A. Dealt: player, player, dealer up, hole, then draws.
            Round(run, table, wallet, seat, new[] { 12, 24, 7, 5, 8 }, null, BjSeat.Blackjack, 25);
            // Round one: A (12) and K (24 = 11 + 13) make a natural; the dealer's 9 + 7 = 16 draws
            // the 10, and the $10 stake returns $25, stake plus 3:2.
            Assert.Equal(3, table.dealer.Count);                    // 9 + 7: the dealer drew, to 26
            // Round two: 10 + 6 = 16 against the dealer's 9 + 8 = 17; hitting the K busts at 26,
            // so the result is Lose, the state Bust and nothing comes back.
            Round(run, table, wallet, seat, new[] { 8, 4, 7, 6, 11 }, table.Hit, BjSeat.Lose, 0);
            Assert.Equal(BjSeat.Bust, table.seats[seat].state);
            // Round three: the player stands on 10 + 8 = 18 against the dealer's 10 (21 = 8 + 13)
            // and 8 (19 = 6 + 13); the push returns the $10.
            Round(run, table, wallet, seat, new[] { 8, 6, 21, 19 }, table.Stand, BjSeat.Push, 10);
        }

        /// <summary>Stacks the table's shoe, bets $10, plays the hand and checks the result and the payout.</summary>
        static void Round(GameRun run, BlackjackTable table, PlayerEconomy wallet, int seat, int[] cards, System.Action play, byte result, int payout)
        {
            // The shoe is stacked only between rounds, once the table is waiting for bets.
            Assert.True(run.Until(() => table.Phase == BlackjackTable.Waiting, 6f));
            const BindingFlags Field = BindingFlags.Instance | BindingFlags.NonPublic;
            // The shoe, its cards list and its next index are private, so reflection reaches them
            // by field name; renaming those fields breaks this helper.
            object shoe = typeof(BlackjackTable).GetField("shoe", Field).GetValue(table);
            var pile = (List<byte>)shoe.GetType().GetField("cards", Field).GetValue(shoe);
            // The chosen cards go first and the rest is padded with card 0, a 2 of suit 0, so any
            // extra draw is known too.
            pile.Clear();
            pile.AddRange(cards.Select(c => (byte)c));
            while (pile.Count < 312) pile.Add(0);
            // Resetting the cursor to 0 makes the deal start at the first stacked card.
            shoe.GetType().GetField("next", Field).SetValue(shoe, 0);

            int money = wallet.Money;
            // The $10 bet is debited at once, before any card is dealt.
            table.Bet(10);
            Assert.Equal(money - 10, wallet.Money);
            // A null play leaves the hand to run on its own, as for the natural in round one.
            if (play != null)
            {
                Assert.True(run.Until(() => table.Phase == BlackjackTable.Turns && table.Turn == seat, 5f));
                play();
            }
            // Up to 10 s for the hand to reach the payout phase; the expected payout includes the
            // returned stake.
            Assert.True(run.Until(() => table.Phase == BlackjackTable.Payout, 10f));
            Assert.Equal(result, table.seats[seat].result);
            Assert.Equal(money - 10 + payout, wallet.Money);
        }

        [Fact]
        public void Roulette_pays_a_straight_35_to_1_and_red_even_money()
        {
            using var run = Docked(out var wallet);
            var table = Game<RouletteTable>();
            Join(run, table, new Vector3(0.1f, 0.05f, 1.3f), new Vector3(0.2f, 0.8f, 0.1f));
            int money = wallet.Money;
            // $5 straight up on every number, so one straight bet wins wherever the ball drops, and $20 on red.
            for (int n = 0; n <= 36; n++) table.PlaceBet(RouletteTable.Straight, (byte)n, 5);
            table.PlaceBet(RouletteTable.Red, 0, 20);
            // 37 straight bets on 0–36 plus the red bet make 38.
            Assert.Equal(38, table.bets.Count);
            // 37 × $5 + $20 = $205 leaves the wallet as the bets are placed.
            Assert.Equal(money - 205, wallet.Money);
            Assert.Equal(RouletteTable.Betting, table.Phase);
            // Betting stays open for BetWindow seconds; the extra second is slack.
            Assert.True(run.Until(() => table.Phase == RouletteTable.Spinning, RouletteTable.BetWindow + 1f));
            table.PlaceBet(RouletteTable.Red, 0, 20);                // the felt is closed while the wheel turns
            Assert.Equal(money - 205, wallet.Money);
            Assert.True(run.Until(() => table.Phase == RouletteTable.Showing, RouletteTable.SpinSeconds + 1f));
            // The winning straight returns 5 × 36 = $180, 35:1 plus stake; red returns $40 only on
            // a red result, so a 0 nets −$25.
            Assert.Equal(money - 205 + 5 * 36 + (RouletteTable.IsRed(table.Result) ? 40 : 0), wallet.Money);
            // The newest result sits first in the history.
            Assert.Equal(table.Result, table.history[0]);
        }

        [Fact]
        public void Poker_buy_in_bots_fill_a_hand_reaches_showdown_and_cash_out_returns_the_stack()
        {
            using var run = Docked(out var wallet);
            var table = Game<PokerTable>();
            Join(run, table, PokerTable.SeatLocal(1, 1.15f), new Vector3(0f, 0.75f, 0f));
            int money = wallet.Money;
            // The $100 buy-in leaves the wallet and becomes the seat's stack.
            table.BuyIn(100);
            Assert.Equal(money - 100, wallet.Money);
            int me = table.MySeat();
            Assert.True(me >= 0);
            Assert.True(run.Until(() => table.Phase == PokerTable.Preflop, 5f));
            // Three bots have taken seats by the time the first hand reaches preflop.
            Assert.Equal(3, table.seats.Count(s => s.used && s.bot));

            // Check or call small bets, fold to big ones, until a hand is decided by shown cards; no chip is lost.
            bool showdown = false;
            for (int hand = 0; hand < 15 && !showdown; hand++)
            {
                // Stack plus total summed over all seats must be the same at showdown as at the
                // start of the hand.
                int id = table.HandId, chips = table.seats.Sum(s => s.stack + s.total);
                Assert.True(run.Until(() =>
                {
                    // Acts only on the local seat's turn during a betting street: it calls when
                    // the gap to the current bet is at most $20 and folds otherwise, e.g. 30 − 10
                    // = 20 calls, 40 − 10 = 30 folds.
                    if (table.TurnSeat == me && table.Phase >= PokerTable.Preflop && table.Phase <= PokerTable.River)
                        table.Act(table.CurrentBet - table.seats[me].bet <= 20 ? PokerTable.ActCheckCall : PokerTable.ActFold);
                    return table.Phase == PokerTable.Showdown;
                }, 200f));
                Assert.Equal(chips, table.seats.Sum(s => s.stack + s.total));
                // The Showdown phase is also reached when a hand ends without cards shown, so only
                // a result containing " with " counts; otherwise the loop waits for the next hand
                // id.
                showdown = table.LastResult.Contains(" with ");
                if (!showdown) Assert.True(run.Until(() => table.HandId > id, 15f));
            }
            Assert.True(showdown);
            Assert.True(table.seats.Count(s => s.shown != null && s.shown.Length == 2) >= 2);

            // Leaving pays the remaining stack back into the wallet and frees the seat.
            int stack = table.seats[me].stack;
            Assert.True(stack > 0);
            money = wallet.Money;
            table.Leave();
            Assert.Equal(money + stack, wallet.Money);
            Assert.Equal(-1, table.MySeat());
        }

        [Fact]
        public void Poker_a_raise_below_the_minimum_from_a_short_stack_puts_in_only_what_it_has()
        {
            using var run = Docked(out _);
            var table = Game<PokerTable>();
            Join(run, table, PokerTable.SeatLocal(1, 1.15f), new Vector3(0f, 0.75f, 0f));
            table.BuyIn(100);
            int me = table.MySeat();
            // The long wait leaves time for the other seats to act before the local seat's first
            // preflop turn comes round.
            Assert.True(run.Until(() => table.TurnSeat == me && table.Phase == PokerTable.Preflop, 60f));
            var seat = table.seats[me];
            seat.stack = 1;   // what is left after earlier hands: less than any full raise
            // The seat is read, changed and stored back so the table's list holds the new stack.
            table.seats[me] = seat;
            // A raise of 0 is below any minimum; with $1 the seat goes all in for that $1 rather
            // than being refused.
            table.Act(PokerTable.ActRaise, 0);
            Assert.Equal(0, table.seats[me].stack);
            Assert.True(table.seats[me].allIn);
        }

        [Fact]
        public void The_boat_keeps_the_day_clock_refuses_bets_away_and_the_jackpots_are_saved()
        {
            // No Docked helper here: the director runs its own schedule, so the clock alone
            // decides the boat's state.
            using var run = GameRun.Start().Host();
            var boat = CasinoBoat.Instance;
            var wallet = run.Get<PlayerEconomy>();
            wallet.ServerAddMoney(100);
            Assert.Equal(CasinoSchedule.ModeSchedule, CasinoDirector.Instance.Mode);
            // The docked position the hull is compared against.
            var moored = new Vector3(-14f, 0f, -75f);
            var mark = boat.GetComponentInChildren<MapLandmark>(true).gameObject;
            var hull = boat.GetComponentInChildren<Renderer>(true);

            At(run, 0.5f, BoatState.Away);
            // While away, the boat sits below −50 with its renderer off and its map landmark
            // hidden.
            Assert.True(boat.transform.position.y < -50f && !hull.enabled && !mark.activeSelf);
            var roulette = Game<RouletteTable>();
            // A bet placed while away is refused with no money taken.
            roulette.PlaceBet(RouletteTable.Red, 0, 10);
            Assert.Empty(roulette.bets);
            Assert.Equal(100, wallet.Money);
            Assert.Equal("The tables are closed - the boat is leaving.", HudNotice.History[^1]);

            At(run, 0.02f, BoatState.Arriving);
            Assert.True(hull.enabled && !mark.activeSelf && !CasinoSchedule.IsOpen);
            Assert.True(boat.transform.position.x < moored.x - 10f);   // coming in from the west

            At(run, 0.5f, BoatState.Docked);
            Assert.True(Vector3.Distance(boat.transform.position, moored) < 0.01f && mark.activeSelf && CasinoSchedule.IsOpen);
            // The player stands on the deck so that the departure can be seen to move them.
            run.StandAt(moored + new Vector3(0f, 0.05f, 0f), moored + new Vector3(5f, 1f, 0f));   // on the deck

            At(run, 0.98f, BoatState.Departing);
            Assert.True(boat.transform.position.x > moored.x + 10f && !mark.activeSelf);
            run.Seconds(1.5f);
            Assert.True(Vector3.Distance(run.Player.transform.position, boat.Landing) < 0.5f);   // walked down to the pier

            At(run, 0.5f, BoatState.Away);
            Assert.False(hull.enabled);

            // The pots are written to Casino.json a few seconds after they are fed and read on the next start.
            CasinoDirector.Instance.ServerFeedJackpot(false, 40);
            CasinoDirector.Instance.ServerFeedJackpot(true, 60);
            // Six seconds covers the delayed write.
            run.Seconds(6f);
            Assert.Contains("\"jackpotMain\":" + (CasinoDirector.MainJackpotSeed + 40), File.ReadAllText(Path.Combine(run.SaveDir, "Casino.json")));
            run.Restart();
            // After the restart both pots read back as seed plus feed.
            Assert.Equal(CasinoDirector.MainJackpotSeed + 40, CasinoDirector.Instance.Jackpot(false));
            Assert.Equal(CasinoDirector.VipJackpotSeed + 60, CasinoDirector.Instance.Jackpot(true));
        }

        /// <summary>Moves the shared clock on to time of day t, a day further when that day is the wrong one of the two.</summary>
        static void At(GameRun run, float t, BoatState want)
        {
            SleepClock.Instance.ServerSetTimeOfDay(t);
            // Visit and away days alternate, so one extra day is enough to reach the wanted state.
            if (CasinoSchedule.State != want) SleepClock.Instance.ServerSetTimeOfDay(t);
            run.Frames(2);
            Assert.Equal(want, CasinoSchedule.State);
        }
    }
}
