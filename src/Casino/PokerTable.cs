/*
 * Runs a networked no-limit hold'em table: the server plays the game and every client draws it. On
 * the server, Update calls ServerTick, a phase machine that seats and removes bots, starts hands
 * and times turns. Each hand then passes from ServerApply through ServerAfterAction and
 * ServerNextStreet, or through the run-out, to ServerShowdown, and ServerEndHand returns the table
 * to Between. Seats, board, phase and bets live in synced lists and SyncVars. Hole cards stay in a
 * server-side array and reach each human only through TargetHole. Clients send CmdSit, CmdAct and
 * CmdLeave, and RefreshVisual rebuilds cards, chips and bot avatars whenever a signature of the
 * synced state changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Interaction.Jobs;

namespace WeedGame.Casino
{
    /// <summary>No-limit Texas hold'em for up to six players. Bots fill empty seats while humans play.</summary>
    public class PokerTable : CasinoGame
    {
        /// <summary>
        /// Personality of one house bot. loose scales hand strength when deciding whether a call is
        /// worth it. aggro lowers the raise threshold and widens both raise sizes and bluff odds.
        /// bluff is the base bluff chance. The three tells are flavour lines logged around a bluff,
        /// a strong hand or a fold. look indexes BotLooks.
        /// </summary>
        private struct BotStyle
        {
            public string name; public int look;
            public float loose, aggro; public float bluff;
            public string bluffTell, strongTell, weakTell;
        }

        /// <summary>
        /// Named regulars that PickStyle draws from. Their names become seat names, which PickStyle
        /// compares so the same regular is not seated twice. The first entry is also the fallback
        /// style when no style is recorded for a bot's seat.
        /// </summary>
        private static readonly BotStyle[] Regulars =
        {
            new BotStyle { name = "Captain Morty", look = 0, loose = 0.9f, aggro = 1.2f, bluff = 0.08f, bluffTell = "strokes his beard a bit too slowly", strongTell = "stops humming", weakTell = "squints at his cards" },
            new BotStyle { name = "Lucky Lou", look = 1, loose = 1.25f, aggro = 1.3f, bluff = 0.14f, bluffTell = "shuffles his chips really fast", strongTell = "goes very quiet", weakTell = "mutters about bad luck" },
            new BotStyle { name = "Sandy", look = 2, loose = 1.0f, aggro = 0.9f, bluff = 0.06f, bluffTell = "glances at the door", strongTell = "smiles into her drink", weakTell = "sighs" },
            new BotStyle { name = "Old Pete", look = 3, loose = 0.75f, aggro = 0.7f, bluff = 0.03f, bluffTell = "coughs twice", strongTell = "sits up straight", weakTell = "checks his watch" },
            new BotStyle { name = "Coral", look = 4, loose = 1.1f, aggro = 1.1f, bluff = 0.1f, bluffTell = "twirls her hair", strongTell = "stacks her chips neatly", weakTell = "yawns" },
            new BotStyle { name = "Big Dee", look = 5, loose = 1.2f, aggro = 1.5f, bluff = 0.12f, bluffTell = "laughs a little too loud", strongTell = "cracks his knuckles", weakTell = "leans back" },
            new BotStyle { name = "Marge", look = 2, loose = 0.8f, aggro = 0.8f, bluff = 0.05f, bluffTell = "adjusts her glasses", strongTell = "hums a sea shanty", weakTell = "tuts" },
            new BotStyle { name = "Vinnie", look = 0, loose = 1.15f, aggro = 1.25f, bluff = 0.11f, bluffTell = "drums his fingers", strongTell = "stares at the pot", weakTell = "rubs his eyes" },
        };
        /// <summary>
        /// Cosmetic sets for bot avatars, chosen in RefreshVisual by a seat's look value modulo the
        /// array length. The first tuple field goes to AvatarPresets.Get and the rest to
        /// CosmeticDatabase.Apply.
        /// </summary>
        private static readonly (int look, string outfit, string hair, string hat, string glasses, string neck)[] BotLooks =
        {
            (0, "outfit_suit", "hair_silver_buzz", "hat_tophat", "glasses_round", "neck_bowtie"),
            (1, "outfit_hawaiian", "hair_brown_short", "hat_cap_red", "glasses_aviator", "neck_chain"),
            (2, "outfit_sunset", "hair_blonde_ponytail", "hat_none", "glasses_heart", "neck_lei"),
            (3, "outfit_flannel", "hair_bald", "hat_cowboy", "glasses_none", "neck_bandana"),
            (4, "outfit_galaxy", "hair_purple_afro", "hat_none", "glasses_star", "neck_pendant"),
            (5, "outfit_gold", "hair_black_bun", "hat_headphones", "glasses_dark", "neck_chain"),
        };

        /// <summary>
        /// Marks an undealt hole slot, and is also the card value passed when a hand is drawn face
        /// down.
        /// </summary>
        private const byte NoCard = 255;

        /// <summary>
        /// Created in OnStartServer, or lazily in ServerStartHand, and reshuffled at the start of
        /// every hand; all hole and board cards are drawn from it.
        /// </summary>
        private Cards.Shoe deck;
        /// <summary>
        /// Server-only hole cards indexed by seat and card slot. They are not synced, so clients
        /// learn them only via TargetHole or via a seat's shown array at run-out or showdown.
        /// </summary>
        private readonly byte[,] hole = new byte[SeatCount, 2];
        /// <summary>
        /// Per-seat flag for whether the seat has acted since the street began or since the last
        /// full raise. ServerAfterAction needs it so a round where bets already match, such as the
        /// big blind's option preflop, still gives each player a turn.
        /// </summary>
        private readonly bool[] acted = new bool[SeatCount];
        private readonly System.Random rng = new System.Random();
        private bool runningOut;
        /// <summary>
        /// Network time of the next board card while runningOut is set; the first step waits 1.2
        /// seconds, later ones 1.3.
        /// </summary>
        private double runOutNext;
        /// <summary>
        /// When the next bot decision fires. -1 means no delay has been rolled for the current turn
        /// yet, and SetTurn resets it so each turn gets a fresh delay.
        /// </summary>
        private double nextBotMove = -1;
        /// <summary>
        /// Style for each bot, keyed by seat index and set when ServerFillBots seats a bot there.
        /// </summary>
        private readonly Dictionary<int, BotStyle> botStyle = new Dictionary<int, BotStyle>();
        /// <summary>
        /// Client-side avatar per seat. botRigNames holds the bot name each rig was built for,
        /// which RefreshVisual compares with the synced seats to know when to rebuild.
        /// </summary>
        private AvatarRig[] botRigs;
        private string[] botRigNames;

        public const int SeatCount = 6;
        public const float TurnSeconds = 25;

        // ---------------- Synced state ---------------------------------------
        public readonly SyncList<PokerSeat> seats = new SyncList<PokerSeat>();
        [SyncVar] private byte phase;          // see constants below
        /// <summary>
        /// Seat index whose action is awaited; -1 between turns, during run-outs and after the hand
        /// is decided.
        /// </summary>
        [SyncVar] private int turn = -1;
        /// <summary>
        /// Seat holding the dealer button; ServerStartHand moves it to the next seat in the new
        /// hand before posting blinds.
        /// </summary>
        [SyncVar] private int button;
        [SyncVar] private int currentBet;      // what each live hand must have matched
        /// <summary>
        /// Size of the last full raise increment this street, reset to the big blind on each new
        /// street; a raise must reach currentBet plus this amount.
        /// </summary>
        [SyncVar] private int minRaise;
        /// <summary>
        /// Deadline for the current phase: the turn timer while betting, or the pause before
        /// ServerEndHand or before the next hand.
        /// </summary>
        [SyncVar] private double phaseEnd;
        /// <summary>
        /// Counts hands. It is sent with TargetHole so a client can tell whether the cards it holds
        /// belong to the hand on the table.
        /// </summary>
        [SyncVar] private int handId;
        [SyncVar] private string lastResult = string.Empty;
        public readonly SyncList<byte> board = new SyncList<byte>();  // 0-3-4-5 cards as they come out
        /// <summary>
        /// Client-only copy of the local player's hole cards from TargetHole; HoleFor shows them
        /// only while myHoleHand matches handId.
        /// </summary>
        public byte[] MyHole { get; private set; } = new byte[0];
        private int myHoleHand = -1;
        public readonly List<string> Log = new List<string>();  // local action log

        /// <summary>
        /// Phase values in play order. CmdAct, ServerCheckHandOver and ServerStandUp treat Preflop
        /// through River as the betting range, and checks such as phase &gt; Between rely on this
        /// numeric order.
        /// </summary>
        public const byte Waiting = 0, Between = 1, Preflop = 2, Flop = 3, TurnStreet = 4, River = 5, Showdown = 6;
        public const int ActFold = 0, ActCheckCall = 1, ActRaise = 2, ActAllIn = 3;

        /// <summary>
        /// Last state signature RefreshVisual drew; the card and chip props are rebuilt only when a
        /// new signature differs from this one.
        /// </summary>
        private string cardSig = string.Empty;
        private Transform tableCards;
        private Transform dealerButton;
        private readonly Dictionary<uint, int> buyIns = new Dictionary<uint, int>(); // human buy-ins, passed on when they cash out

        // ==================== server ==============================================

        private void ServerTick()
        {
            // All deadlines are compared against NetworkTime.time, the same clock SetTurn and
            // EndToShowdown use to write phaseEnd.
            double now = NetworkTime.time;
            // Humans who walked away, or whose casino closed, are stood up with their chips.
            for (int i = 0; i < seats.Count; i++)
            {
                var s = seats[i];
                // Bots never leave this way, and seats already marked leaving have been handled
                // before.
                if (!s.used || s.bot || s.leaving) continue;
                GameObject p = CasinoBank.PlayerByNetId(s.netId);
                // Away means the player object is gone, is more than 9 units from the table (81
                // against squared distance), or the casino schedule is closed. ServerStandUp then
                // pays out the stack and folds any live hand.
                bool away = p == null || (p.transform.position - transform.position).sqrMagnitude > 9f * 9f || !CasinoSchedule.IsOpen;
                if (!away) continue;
                ServerStandUp(i, "leaves the table");
            }

            switch (phase)
            {
                case Waiting:
                case Between:
                    // Both idle phases wait for phaseEnd, then top up bots. A hand starts only
                    // with at least one human and two seats holding chips; otherwise the table
                    // parks in Waiting and, with the old deadline passed, retries every tick.
                    if (now < phaseEnd) return;
                    ServerFillBots();
                    if (Humans() > 0 && Ready() >= 2 && CasinoSchedule.IsOpen) ServerStartHand();
                    else phase = Waiting;
                    break;
                case Showdown:
                    if (now >= phaseEnd) ServerEndHand();
                    break;
                default:
                    // Once nobody can bet, the run-out deals the remaining streets on its own
                    // timer and turns are ignored.
                    if (runningOut)
                    {
                        if (now >= runOutNext) ServerRunOutStep();
                    }
                    else if (turn >= 0)
                    {
                        PokerSeat s = seats[turn];
                        if (s.bot)
                        {
                            // The first tick of a bot's turn rolls a thinking delay of 1.1 to 3.3
                            // seconds; the bot acts on the first tick after it expires.
                            if (nextBotMove < 0) { nextBotMove = now + 1.1 + rng.NextDouble() * 2.2; return; }
                            if (now < nextBotMove) return;
                            nextBotMove = -1;
                            ServerBotMove(turn);
                        }
                        else if (now >= phaseEnd)
                        {
                            // A human who runs out of time checks when nothing is owed and folds
                            // otherwise, so the hand keeps moving.
                            int owed = currentBet - s.bet;
                            ServerApply(turn, owed == 0 ? ActCheckCall : ActFold, 0);  // stepped away = check/fold
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Counts seated humans who are not on their way out; bots never count.
        /// </summary>
        private int Humans()
        {
            int n = 0;
            foreach (var s in seats) if (s.used && !s.bot && !s.leaving) n++;
            return n;
        }

        /// <summary>
        /// Counts seats, bot or human, that can be dealt in: used, not leaving, and holding chips.
        /// </summary>
        private int Ready()
        {
            int n = 0;
            foreach (var s in seats) if (s.used && !s.leaving && s.stack > 0) n++;
            return n;
        }

        /// <summary>While humans are seated, bots top the table up to four players; extra bots get up
        /// for newcomers, and bots out of chips leave.</summary>
        [Server]
        private void ServerFillBots()
        {
            int humans = Humans();
            int bots = 0;
            foreach (var s in seats) if (s.bot) bots++;
            // With no humans the target equals the current bot count, so nothing changes.
            // Otherwise bots fill the table to four players: one human gets three bots, and four
            // or more humans get none.
            int target = humans == 0 ? bots : Mathf.Max(0, 4 - humans);

            // Excess bots are removed starting from the lowest seat index.
            for (int i = 0; i < seats.Count && bots > target; i++)     // someone else walked in - one chair back
            {
                if (!seats[i].bot) continue;
                ServerLog(seats[i].name + " cashes out and heads to the bar.");
                // An empty PokerSeat with non-null strings and an empty shown array is the
                // standard free chair throughout the class.
                seats[i] = new PokerSeat { name = string.Empty, action = string.Empty, shown = new byte[0] };
                bots--;
            }
            for (int i = 0; i < seats.Count && bots < target; i++)
            {
                if (seats[i].used) continue;
                BotStyle style = PickStyle();
                botStyle[i] = style;
                // Random stack on the big-blind grid. Normal stakes give (200-50)/2 = 75 steps, so
                // 50 to 198 in steps of 2; VIP gives 500 to 1980 in steps of 20.
                int stack = MinBuyIn + rng.Next((MaxBuyIn - MinBuyIn) / BigBlind) * BigBlind;
                seats[i] = new PokerSeat { used = true, bot = true, name = style.name, look = style.look,
                                           stack = stack, action = "sits down", shown = new byte[0] };
                ServerLog(style.name + " sits down.");
                bots++;
            }
            for (int i = 0; i < seats.Count; i++)
            {
                // Runs after filling, so a broke bot leaves now and its chair is refilled on a
                // later pass.
                if (!seats[i].bot || seats[i].stack > 0) continue;
                ServerLog(seats[i].name + " is out of chips and wanders off.");
                seats[i] = new PokerSeat { name = string.Empty, action = string.Empty, shown = new byte[0] };
            }
        }

        /// <summary>
        /// Makes up to 20 random draws for a regular whose name is not already at the table. If
        /// every draw collides it returns the first regular, even when that name is seated.
        /// </summary>
        private BotStyle PickStyle()
        {
            for (int a = 0; a < 20; a++)
            {
                var pick = Regulars[rng.Next(Regulars.Length)];
                bool taken = false;
                foreach (var s in seats) if (s.used && s.name == pick.name) taken = true;
                if (!taken) return pick;
            }
            return Regulars[0];
        }

        /// <summary>
        /// Walks up the seat indices from the seat after from, wrapping around, and returns the
        /// first seat still in the hand and not folded; with needChips it also skips all-in seats.
        /// It returns -1 when none qualify, and callers read that as no more betting this street.
        /// </summary>
        private int NextActive(int from, bool needChips = true)
        {
            for (int step = 1; step <= SeatCount; step++)
            {
                int i = (from + step) % SeatCount;
                var s = seats[i];
                if (!s.used || !s.inHand || s.folded) continue;
                if (needChips && s.allIn) continue;
                return i;
            }
            return -1;
        }

        [Server]
        private void ServerStartHand()
        {
            // Covers the case where OnStartServer has not created the deck.
            if (deck == null) deck = new Cards.Shoe(1, Environment.TickCount);
            deck.Shuffle();
            board.Clear();
            // Incremented before dealing, so TargetHole carries the new id and HoleFor stops
            // showing the previous hand's cards.
            handId++;
            runningOut = false;
            lastResult = string.Empty;

            int dealt = 0;
            for (int i = 0; i < seats.Count; i++)
            {
                var s = seats[i];
                s.bet = 0;
                s.total = 0;
                s.folded = false;
                s.allIn = false;
                s.shown = new byte[0];
                // Only seats with chips that are not leaving are dealt in; the others keep their
                // last action label.
                s.inHand = s.used && !s.leaving && s.stack > 0;
                s.action = s.inHand ? string.Empty : s.action;
                seats[i] = s;
                acted[i] = false;
                // NoCard marks both slots so seats not dealt in carry no stale cards.
                hole[i, 0] = hole[i, 1] = NoCard;
            }
            foreach (var s in seats) if (s.inHand) dealt++;

            // The button advances one seat per hand; heads-up, the button posts the small blind.
            button = NextInHand(button);
            // Example: with seats 0, 2 and 4 in hand and the button on 0, the button moves to 2,
            // the small blind to 4 and the big blind to 0, and action opens on 2. Heads-up, the
            // button posts the small blind and the other seat the big blind.
            int smallBlindSeat = dealt == 2 ? button : NextInHand(button);
            int bigBlindSeat = NextInHand(smallBlindSeat);
            Post(smallBlindSeat, SmallBlind, "small blind");
            Post(bigBlindSeat, BigBlind, "big blind");
            // currentBet is the full big blind even when that blind was posted short and all-in,
            // so the others still owe the full amount.
            currentBet = BigBlind;
            minRaise = BigBlind;

            // Deals one card to each seat per pass, starting with the seat after the button.
            for (int pass = 0; pass < 2; pass++)
                for (int step = 1; step <= SeatCount; step++)
                {
                    int i = (button + step) % SeatCount;
                    if (!seats[i].inHand) continue;
                    hole[i, pass] = deck.Draw();
                }

            // Each human is sent only their own two cards; everyone else's stay face-down.
            for (int i = 0; i < seats.Count; i++)
            {
                if (!seats[i].inHand || seats[i].bot) continue;
                GameObject player = CasinoBank.PlayerByNetId(seats[i].netId);
                var id = player != null ? player.GetComponent<NetworkIdentity>() : null;
                if (id != null && id.connectionToClient != null)
                    TargetHole(id.connectionToClient, handId, hole[i, 0], hole[i, 1]);
            }

            phase = Preflop;
            RpcSound("shuffle");
            ServerLog($"-- Hand #{handId}: {seats[button].name} has the button. --");

            // First to act preflop is the first seat after the big blind that still has chips. If
            // the blinds left nobody able to bet, turn is -1 and the hand runs out.
            SetTurn(NextActive(bigBlindSeat));
            if (turn < 0) ServerStartRunOut();   // blinds put everyone all-in - straight to the showdown
        }

        /// <summary>
        /// Like NextActive but ignores folds and all-ins, for placing the button and blinds; it
        /// returns from itself when no other seat is in the hand.
        /// </summary>
        private int NextInHand(int from)
        {
            for (int step = 1; step <= SeatCount; step++)
            {
                int i = (from + step) % SeatCount;
                if (seats[i].inHand) return i;
            }
            return from;
        }

        [Server]
        private void Post(int s, int amount, string what)
        {
            var v = seats[s];
            // A blind larger than the stack takes whatever is left and puts the seat all-in.
            int paid = Mathf.Min(amount, v.stack);
            v.stack -= paid;
            v.bet += paid;
            v.total += paid;
            if (v.stack == 0) v.allIn = true;
            v.action = what;
            seats[s] = v;
        }

        [Server]
        private void SetTurn(int s)
        {
            turn = s;
            // Every turn change restarts the turn clock and clears any pending bot delay.
            phaseEnd = NetworkTime.time + TurnSeconds;
            nextBotMove = -1;
        }

        [Command(requiresAuthority = false)]
        private void CmdAct(int action, int raiseTo, NetworkConnectionToClient sender = null)
        {
            // Only the seated human whose turn it is may act, and only on a betting street that is
            // not being run out; anything else is dropped silently.
            if (sender?.identity == null) return;
            int s = SeatOf(sender.identity.netId);
            if (s < 0 || s != turn || phase < Preflop || phase > River || runningOut) return;
            ServerApply(s, action, raiseTo);
        }

        /// <summary>Apply one action for seat s. Server only (humans arrive via CmdAct, bots call directly).</summary>
        [Server]
        private void ServerApply(int s, int action, int raiseTo)
        {
            var v = seats[s];
            // Chips this seat still needs to put in to match; zero or less means a check is
            // possible.
            int owed = currentBet - v.bet;

            switch (action)
            {
                case ActFold:
                    if (owed <= 0) { action = ActCheckCall; goto case ActCheckCall; }   // nothing to fold to
                    v.folded = true;
                    v.action = "fold";
                    break;
                case ActCheckCall:
                {
                    // A call is capped by the stack, so a short stack calls all-in for less: owed
                    // 40 with 25 left pays 25 and is labelled all in.
                    int paid = Mathf.Min(owed, v.stack);
                    v.stack -= paid;
                    v.bet += paid;
                    v.total += paid;
                    v.action = owed <= 0 ? "check" : paid < owed ? "all in" : "call " + CasinoUI.Money(paid);
                    if (v.stack == 0 && paid > 0) v.allIn = true;
                    break;
                }
                case ActRaise:
                case ActAllIn:
                {
                    // cap is the most this seat can have in front of it this street.
                    int cap = v.bet + v.stack;
                    // A raise is at least currentBet + minRaise and at most the cap. With
                    // currentBet 20 and minRaise 20, a raiseTo of 30 becomes 40, and a cap of 35
                    // turns it into an all-in to 35.
                    int target = action == ActAllIn ? cap : Mathf.Min(Mathf.Max(raiseTo, currentBet + minRaise), cap);
                    // When even the cap does not exceed currentBet, the raise becomes a call.
                    // action keeps its raise value, so the sound chosen below is still chips.
                    if (target <= currentBet) goto case ActCheckCall;   // too small to be a raise
                    int paid = target - v.bet;
                    v.stack -= paid;
                    v.bet = target;
                    v.total += paid;
                    if (v.stack == 0) v.allIn = true;
                    // A short all-in raise, with an increment below minRaise, still lifts
                    // currentBet so the others must match it, but leaves minRaise and the acted
                    // flags alone. With currentBet 20 and minRaise 20, an all-in to 30 gives an
                    // increment of 10.
                    int increment = target - currentBet;
                    if (increment >= minRaise)
                    {
                        minRaise = increment;
                        for (int i = 0; i < SeatCount; i++) acted[i] = false;   // a real raise reopens the betting
                    }
                    currentBet = target;
                    // A raise with nothing owed is labelled a bet.
                    v.action = v.allIn ? "ALL IN " + CasinoUI.Money(target) : (owed <= 0 ? "bet " : "raise to ") + CasinoUI.Money(target);
                    break;
                }
            }
            seats[s] = v;
            acted[s] = true;
            // The sound is card for a fold, click for a check, and chips for calls, bets and
            // raises.
            RpcSound(action == ActFold ? "card" : action == ActCheckCall && owed <= 0 ? "click" : "chips");
            ServerLog(v.name + ": " + v.action);
            ServerAfterAction(s);
        }

        [Server]
        private void ServerAfterAction(int s)
        {
            // A hand won by folds ends here, before the turn is passed on.
            if (ServerCheckHandOver()) return;
            bool everyoneMatched = true;
            for (int i = 0; i < SeatCount; i++)
            {
                var v = seats[i];
                if (!v.used || !v.inHand || v.folded || v.allIn) continue;
                // Betting is settled only when every seat that can still bet has acted and matched
                // currentBet; folded and all-in seats are exempt.
                if (!acted[i] || v.bet != currentBet) everyoneMatched = false;
            }
            if (!everyoneMatched)
            {
                // If no seat after s can still bet, the street closes even though not everyone
                // matched.
                SetTurn(NextActive(s));
                if (turn < 0) ServerNextStreet();
            }
            else ServerNextStreet();
        }

        /// <summary>Everyone else folded - award the pot on the spot rather than dealing on.</summary>
        [Server]
        private bool ServerCheckHandOver()
        {
            // alive counts seats still holding cards, all-in ones included.
            int alive = 0, last = -1;
            for (int i = 0; i < SeatCount; i++)
                if (seats[i].used && seats[i].inHand && !seats[i].folded) { alive++; last = i; }
            // Awards only in a betting phase with a single live seat; during Showdown or between
            // hands it never pays.
            if (alive > 1 || phase < Preflop || phase > River) return false;

            // The whole pot goes to the survivor without any cards shown. All totals are then
            // zeroed, so Pot reads 0.
            int won = Pot;
            var v = seats[last];
            v.stack += won;
            v.action = "wins " + CasinoUI.Money(won);
            seats[last] = v;
            ClearCommitted();
            lastResult = v.name + " takes the pot (" + CasinoUI.Money(won) + ") - everyone else folded.";
            ServerLog(lastResult, last, 3);
            // Only pots over two big blinds count toward a human's pots-won stat, so taking just
            // the blinds does not.
            if (!v.bot && won > BigBlind * 2) CasinoBank.Stat(CasinoBank.PlayerByNetId(v.netId), StatKey.PokerPotsWon);
            // The Showdown phase is reused as a 3.5 second pause before ServerEndHand.
            EndToShowdown(3.5);
            return true;
        }

        /// <summary>
        /// Zeroes each seat's street bet and hand total once the pot has been paid, which also
        /// empties Pot.
        /// </summary>
        private void ClearCommitted()
        {
            for (int i = 0; i < SeatCount; i++)
            {
                var x = seats[i];
                x.bet = 0;
                x.total = 0;
                seats[i] = x;
            }
        }

        /// <summary>
        /// Puts the table into the Showdown pause for the given seconds; ServerTick calls
        /// ServerEndHand when it expires.
        /// </summary>
        private void EndToShowdown(double seconds)
        {
            phase = Showdown;
            turn = -1;
            runningOut = false;
            phaseEnd = NetworkTime.time + seconds;
        }

        [Server]
        private void ServerNextStreet()
        {
            for (int i = 0; i < SeatCount; i++)
            {
                var v = seats[i];
                v.bet = 0;
                // Folded, all-in and absent seats keep their last label on display, while seats
                // that can still bet get a blank label for the new street.
                if (v.inHand && !v.folded && !v.allIn) v.action = string.Empty;
                seats[i] = v;
                acted[i] = false;
            }
            currentBet = 0;
            // Street bets start over at zero, while totals keep each seat's running contribution
            // to the pot.
            minRaise = BigBlind;

            // When river betting closes, the hand goes straight to showdown instead of dealing.
            if (phase == River) { ServerShowdown(); return; }
            DealStreet();

            int live = 0;
            for (int i = 0; i < SeatCount; i++)
                if (seats[i].used && seats[i].inHand && !seats[i].folded && !seats[i].allIn) live++;
            // With one seat or none able to bet, the remaining streets are dealt without any
            // betting.
            if (live <= 1) { ServerStartRunOut(); return; }
            // Post-flop action starts at the first seat after the button that can still bet.
            SetTurn(NextActive(button));
        }

        private void DealStreet()
        {
            // Advances one street, dealing three cards for the flop and one each for the turn and
            // river, and moves phase with it; at River it deals nothing.
            if (phase == Preflop) { board.Add(deck.Draw()); board.Add(deck.Draw()); board.Add(deck.Draw()); phase = Flop; }
            else if (phase == Flop) { board.Add(deck.Draw()); phase = TurnStreet; }
            else if (phase == TurnStreet) { board.Add(deck.Draw()); phase = River; }
            RpcSound("card");
        }

        /// <summary>No more betting is possible: turn the live hands face up and deal the rest of the board slowly.</summary>
        [Server]
        private void ServerStartRunOut()
        {
            runningOut = true;
            turn = -1;
            runOutNext = NetworkTime.time + 1.2;
            for (int i = 0; i < SeatCount; i++)
            {
                var v = seats[i];
                // Live hands go face up before the rest of the board comes out, so clients see
                // every contested hand during the run-out.
                if (v.used && v.inHand && !v.folded) v.shown = new[] { hole[i, 0], hole[i, 1] };
                seats[i] = v;
            }
        }

        private void ServerRunOutStep()
        {
            // Either condition means the board is complete, so the step ends the run-out and
            // scores the hands.
            if (phase == River || board.Count >= 5)
            {
                runningOut = false;
                ServerShowdown();
                return;
            }
            DealStreet();
            runOutNext = NetworkTime.time + 1.3;
        }

        /// <summary>Score the live hands and split the pot layer by layer, so an all-in only wins what it covered.</summary>
        [Server]
        private void ServerShowdown()
        {
            var live = new List<int>();
            for (int i = 0; i < SeatCount; i++)
                if (seats[i].used && seats[i].inHand && !seats[i].folded) live.Add(i);

            var score = new Dictionary<int, int>();
            var cards = new List<byte>(7);
            foreach (int i in live)
            {
                cards.Clear();
                cards.Add(hole[i, 0]);
                cards.Add(hole[i, 1]);
                cards.AddRange(board);
                score[i] = Cards.BestHand(cards);
                var v = seats[i];
                v.shown = new[] { hole[i, 0], hole[i, 1] };
                v.action = Cards.HandNames[Cards.Category(score[i])];
                seats[i] = v;
            }

            // committed holds each seat's whole-hand contribution, folded seats included, because
            // their chips belong to every layer they reached.
            int[] committed = new int[SeatCount];
            for (int i = 0; i < SeatCount; i++) committed[i] = seats[i].used ? seats[i].total : 0;
            var levels = new List<int>();
            // Each distinct contribution among live hands marks a side-pot boundary; sorted
            // ascending, the smallest all-in is settled first.
            foreach (int i in live) if (!levels.Contains(committed[i])) levels.Add(committed[i]);
            levels.Sort();

            int[] winnings = new int[SeatCount];
            int prevLevel = 0, paidOut = 0;
            foreach (int level in levels)
            {
                int layer = 0;
                // A layer is every seat's chips between the previous level and this one. Example:
                // A all-in for 50, B and C in for 200, and D folded after 30 give levels 50 and
                // 200. Layer one is 50+50+50+30 = 180 for A, B and C; layer two is 150+150 = 300
                // for B and C.
                for (int i = 0; i < SeatCount; i++) layer += Mathf.Max(0, Mathf.Min(committed[i], level) - prevLevel);
                var eligible = new List<int>();
                // Only live hands that put in at least this level can win the layer; at least one
                // always qualifies, because the level came from a live seat.
                foreach (int i in live) if (committed[i] >= level) eligible.Add(i);
                int best = int.MinValue;
                foreach (int i in eligible) best = Mathf.Max(best, score[i]);
                var winners = new List<int>();
                foreach (int i in eligible) if (score[i] == best) winners.Add(i);
                // Ties split evenly, and the leftover goes to the first winner in seat order: 181
                // between two gives 90 each plus 1 to the lower seat.
                int share = layer / winners.Count;
                int oddChips = layer - share * winners.Count;
                foreach (int i in winners) winnings[i] += share;
                winnings[winners[0]] += oddChips;
                paidOut += layer;
                prevLevel = level;
            }

            int pot = Pot;
            // Chips above the highest live level, such as those from a folded seat that put in
            // more than any live hand, go to the best live score; ties go to the lowest seat.
            if (pot > paidOut && live.Count > 0)   // chips above every live hand's level go to the best hand
            {
                int top = live[0];
                foreach (int i in live) if (score[i] > score[top]) top = i;
                winnings[top] += pot - paidOut;
            }

            var summary = new StringBuilder();
            for (int i = 0; i < SeatCount; i++)
            {
                if (winnings[i] <= 0) continue;
                var v = seats[i];
                v.stack += winnings[i];
                v.action = "wins " + CasinoUI.Money(winnings[i]) + " - " + Cards.HandNames[Cards.Category(score[i])];
                seats[i] = v;
                if (summary.Length > 0) summary.Append("  |  ");
                summary.Append(v.name + " wins " + CasinoUI.Money(winnings[i]) + " with " + Cards.HandNames[Cards.Category(score[i])].ToLowerInvariant());
                // Every human who wins chips at a showdown gets the stat, unlike the
                // more-than-two-big-blinds rule for pots won by folds.
                if (!v.bot) CasinoBank.Stat(CasinoBank.PlayerByNetId(v.netId), StatKey.PokerPotsWon);
                ServerLog(v.name + " wins " + CasinoUI.Money(winnings[i]) + " (" + Cards.HandNames[Cards.Category(score[i])] + ")", i, 3);
            }
            lastResult = summary.ToString();
            // Totals are cleared after payout, so Pot and the centre chip stack show empty during
            // the pause.
            ClearCommitted();
            RpcSound("chips");
            EndToShowdown(6);
        }

        [Server]
        private void ServerEndHand()
        {
            for (int i = 0; i < SeatCount; i++)
            {
                var v = seats[i];
                if (!v.used) continue;
                // Seats marked leaving during the hand are freed now; any stack they had was
                // already zeroed in ServerStandUp.
                if (v.leaving)
                {
                    seats[i] = new PokerSeat { name = string.Empty, action = string.Empty, shown = new byte[0] };
                }
                else if (!v.bot && v.stack <= 0)
                {
                    // Broke humans are removed and their buy-in record is dropped. Broke bots stay
                    // seated until ServerFillBots clears them before the next hand.
                    CasinoBank.Tell(CasinoBank.PlayerByNetId(v.netId), "You're out of chips - buy in again to keep playing.");
                    buyIns.Remove(v.netId);
                    seats[i] = new PokerSeat { name = string.Empty, action = string.Empty, shown = new byte[0] };
                }
                else
                {
                    // Everyone else keeps their seat and stack, with the hand flags reset for the
                    // next deal.
                    v.inHand = false;
                    v.shown = new byte[0];
                    v.folded = false;
                    v.allIn = false;
                    seats[i] = v;
                }
            }
            board.Clear();
            turn = -1;
            phase = Between;
            // 2.5 seconds later ServerTick tops up the bots and tries to start the next hand.
            phaseEnd = NetworkTime.time + 2.5;
        }

        // ---------------- bot play -------------------------------------------

        /// <summary>Pre-flop strength comes from a hole-card table, later streets from a sampled equity
        /// estimate; the bot's style then bends that into fold, call or raise.</summary>
        [Server]
        private void ServerBotMove(int s)
        {
            var bot = seats[s];
            BotStyle style;
            // Falls back to the first regular if no style was recorded for this seat.
            if (!botStyle.TryGetValue(s, out style)) style = Regulars[0];

            // live counts opponents still holding cards, all-ins included.
            int live = 0;
            for (int i = 0; i < SeatCount; i++)
                if (i != s && seats[i].used && seats[i].inHand && !seats[i].folded) live++;

            float strength;
            if (board.Count == 0)
            {
                float pre = Cards.Preflop(hole[s, 0], hole[s, 1]);
                // Preflop strength is cut by up to 15% as opponents grow from one to five. A table
                // value of 0.6 against three opponents gives lerp(0.6, 0.51, 0.5) = 0.555.
                strength = Mathf.Lerp(pre, pre * 0.85f, Mathf.Clamp01((live - 1) / 4f));
            }
            else
            {
                // After the flop, strength comes from Cards.Equity, given the hole cards, a copy
                // of the board and the opponent count.
                strength = Cards.Equity(hole[s, 0], hole[s, 1], new List<byte>(board), live, 140, rng);
            }

            int owed = currentBet - bot.bet;
            int pot = Pot;
            // The share of the final pot this call would make up: owed 10 into a pot of 30 gives
            // 10/40 = 0.25. A call needs strength × loose above potOdds × 1.15, so at loose 1.0
            // those odds need 0.2875, or strength over 0.25 when at most one big blind is owed.
            float potOdds = owed <= 0 ? 0 : (float)owed / (pot + owed);
            float noise = (float)rng.NextDouble();
            // A fair share against the live opponents, 1/3 against two; the raise threshold adds
            // 0.35 divided by aggro to it.
            float chanceToWin = 1f / (live + 1);

            // A bluff needs a roll under bluff × aggro and a price of at most three big blinds;
            // bluff 0.12 with aggro 1.5 gives an 18% chance.
            bool bluff = noise < style.bluff * style.aggro && owed <= BigBlind * 3;
            int action; int target = 0;
            // Raises on a clear edge, on a preflop hand above 0.72, or on a bluff. Against two
            // opponents at aggro 1.0 the edge needs strength above 0.333 + 0.35 = 0.683.
            if ((strength > chanceToWin + 0.35f / style.aggro || (board.Count == 0 && strength > 0.72f)) || bluff)
            {
                action = ActRaise;
                float f = 0.5f + (float)rng.NextDouble() * 0.6f * style.aggro;
                // Raise size is pot plus owed times a random factor from 0.5 to 0.5 + 0.6 × aggro,
                // rounded to whole big blinds and at least minRaise. For example, 40 × 0.8 = 32 at
                // a blind of 2 gives a target of currentBet + 32, which ServerApply then caps by
                // the stack.
                target = currentBet + Mathf.Max(minRaise, Mathf.RoundToInt((pot + owed) * f / BigBlind) * BigBlind);
                // Hands over 0.85 shove a quarter of the time instead.
                if (strength > 0.85f && rng.NextDouble() < 0.25) action = ActAllIn;
                // Once the bot has chips in and the bet has passed twelve big blinds, anything
                // under 0.80 strength calls instead of re-raising, bluffs included.
                if (bot.bet > 0 && currentBet > BigBlind * 12 && strength < 0.80f) action = ActCheckCall;
            }
            else if (owed <= 0) action = ActCheckCall;             // nothing to match = always check
            else if (strength * style.loose > potOdds * 1.15f || (owed <= BigBlind && strength > 0.25f)) action = ActCheckCall;
            else action = ActFold;

            // At most one tell is logged per move, checked in this order. Emote 0 makes RpcLog
            // skip the avatar animation, while the weak tell plays emote 5.
            if (bluff && rng.NextDouble() < 0.55)
                ServerLog("*" + style.name + " " + style.bluffTell + "*", s, 0);
            else if (strength > 0.8f && rng.NextDouble() < 0.3)
                ServerLog("*" + style.name + " " + style.strongTell + "*", s, 0);
            else if (action == ActFold && rng.NextDouble() < 0.3)
                ServerLog("*" + style.name + " " + style.weakTell + "*", s, 5);

            ServerApply(s, action, target);
        }

        // ==================== visuals =============================================

        protected override void Update()
        {
            base.Update();
            // Only the server runs game logic; every instance, host included, redraws from the
            // synced state.
            if (isServer) ServerTick();
            RefreshVisual();
        }

        private void BuildVisual()
        {
            Transform v = JobKit.Node(transform, "Visual", Vector3.zero);
            Material felt = CasinoProps.Felt(vip);
            Material wood = CasinoProps.WoodMat;

            JobKit.Box(v, "Base", wood, new Vector3(0f, 0.36f, 0f), new Vector3(1.6f, 0.72f, 0.7f));
            JobKit.Box(v, "FeltMid", felt, new Vector3(0f, 0.75f, 0f), new Vector3(1.6f, 0.06f, 1.5f));
            JobKit.MeshAt(v, "FeltE", CasinoProps.ArcSlab(0f, 0.75f, 0f, 180f, 0.06f), felt, new Vector3(0.8f, 0.72f, 0f));
            JobKit.MeshAt(v, "FeltW", CasinoProps.ArcSlab(0f, 0.75f, 180f, 360f, 0.06f), felt, new Vector3(-0.8f, 0.72f, 0f));

            Material rail = JobKit.Mat(new Color(0.10f, 0.05f, 0.04f), 0.5f);   // the dark cushion rail
            JobKit.Box(v, "RailN", rail, new Vector3(0f, 0.78f, 0.82f), new Vector3(1.6f, 0.10f, 0.16f));
            JobKit.Box(v, "RailS", rail, new Vector3(0f, 0.78f, -0.82f), new Vector3(1.6f, 0.10f, 0.16f));
            JobKit.MeshAt(v, "RailE", CasinoProps.ArcSlab(0.74f, 0.90f, 0f, 180f, 0.10f), rail, new Vector3(0.8f, 0.73f, 0f));
            JobKit.MeshAt(v, "RailW", CasinoProps.ArcSlab(0.74f, 0.90f, 180f, 360f, 0.10f), rail, new Vector3(-0.8f, 0.73f, 0f));

            CasinoProps.Text(v, vip ? "HIGH STAKES HOLD'EM" : "THE LUCKY TIDE  HOLD'EM",
                             new Vector3(0f, 0.782f, -0.36f), new Vector3(90f, 0f, 0f), 0.06f, CasinoProps.Brass);

            for (int i = 0; i < SeatCount; i++)                                 // a stool per seat
            {
                Vector3 sp = SeatLocal(i, 1f);
                JobKit.Cyl(v, "StoolPost" + i, JobKit.Metal(new Color(0.7f, 0.66f, 0.55f), 0.7f), sp + Vector3.up * 0.25f, 0.03f, 0.46f);
                JobKit.Cyl(v, "Stool" + i, JobKit.Mat(vip ? new Color(0.35f, 0.05f, 0.1f) : new Color(0.14f, 0.3f, 0.2f), 0.3f),
                           sp + Vector3.up * 0.5f, 0.21f, 0.07f);
            }

            tableCards = JobKit.Node(v, "Cards", Vector3.zero);
            dealerButton = JobKit.Cyl(v, "DealerButton", JobKit.Mat(new Color(0.96f, 0.96f, 0.92f), 0.4f), Vector3.zero,
                                      0.035f, 0.012f);
            CasinoProps.Text(dealerButton, "D", new Vector3(0f, 1.05f, 0f), new Vector3(90f, 0f, 0f), 0.9f, Color.black);

            // Allocated here because RefreshVisual indexes these arrays every frame once
            // tableCards exists.
            botRigs = new AvatarRig[SeatCount];
            botRigNames = new string[SeatCount];
        }

        private void RefreshVisual()
        {
            // Nothing to draw until BuildVisual has run.
            if (tableCards == null) return;

            // Bot bodies on their stools.
            for (int i = 0; i < seats.Count && i < SeatCount; i++)
            {
                var s = seats[i];
                string occupant = s.used && s.bot ? s.name : null;
                // A rig is rebuilt only when the bot name in the chair changes, so a human taking
                // a bot's chair removes its body.
                if (botRigNames[i] != occupant)
                {
                    // Each rig sits under its own holder node, so destroying the parent removes
                    // both.
                    if (botRigs[i] != null) Destroy(botRigs[i].transform.parent.gameObject);
                    botRigs[i] = null;
                    botRigNames[i] = occupant;
                    if (occupant != null)
                    {
                        // Abs and modulo keep any look value inside BotLooks.
                        var look = BotLooks[Mathf.Abs(s.look) % BotLooks.Length];
                        Vector3 sp = SeatLocal(i, 1f);
                        Transform holder = JobKit.Node(transform, "Bot" + i, sp + Vector3.up * 0.02f);
                        // Turns the bot to face the table centre.
                        holder.localRotation = Quaternion.LookRotation(-sp.normalized, Vector3.up);
                        AvatarLook avatar = CosmeticDatabase.Apply(AvatarPresets.Get(look.look), look.outfit, look.hair,
                                                                   look.hat, look.glasses, look.neck);
                        botRigs[i] = AvatarRig.Build(holder, avatar);
                        botRigs[i].Sitting = true;
                    }
                }
                // Bots are hidden while the casino boat is away, and always shown when there is no
                // boat instance.
                if (botRigs[i] != null) botRigs[i].SetVisible(CasinoBoat.Instance == null || CasinoSchedule.State != BoatState.Away);
            }

            var sb = new StringBuilder();
            // The signature covers the board, the button, the hand id and each seat's presence,
            // live status, bet, total and visible hole cards, which is what the props below depend
            // on.
            foreach (byte c in board) sb.Append(c).Append(',');
            sb.Append('|').Append(button).Append('|').Append(handId).Append('|');
            for (int i = 0; i < seats.Count; i++)
            {
                var s = seats[i];
                sb.Append(s.used ? 1 : 0).Append(s.inHand && !s.folded ? 1 : 0).Append(s.bet).Append(':').Append(s.total);
                byte[] shown = HoleFor(i);
                if (shown != null) sb.Append(shown[0]).Append('.').Append(shown[1]);
                sb.Append(';');
            }
            string sig = sb.ToString();
            if (sig == cardSig) return;
            cardSig = sig;

            // Props are rebuilt from scratch on every change rather than updated in place.
            CasinoProps.ClearChildren(tableCards);
            for (int i = 0; i < board.Count; i++)
                CasinoProps.Card(tableCards, board[i], new Vector3(-0.2f + i * 0.1f, 0.785f, 0.05f), 180f, faceUp: true);
            int pot = Pot;
            if (pot > 0) CasinoProps.Chips(tableCards, pot, new Vector3(0f, 0.785f, -0.12f));
            for (int i = 0; i < seats.Count; i++)
            {
                var s = seats[i];
                if (!s.used) continue;
                Vector3 sp = SeatLocal(i, 0.34f);
                // Yaw that turns each seat's cards toward the table centre.
                float yaw = Mathf.Atan2(-sp.x, -sp.z) * Mathf.Rad2Deg;
                if (s.inHand && !s.folded)
                {
                    // Only cards revealed in shown are drawn face up; every other live hand, the
                    // local player's included, is drawn face down.
                    byte[] shown = s.shown != null && s.shown.Length == 2 ? s.shown : null;
                    bool open = shown != null;
                    Vector3 across = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
                    for (int c = 0; c < 2; c++)
                    {
                        byte card = open ? shown[c] : NoCard;
                        // The two cards sit 0.05 apart across the seat's direction, tilted by
                        // minus and plus 6 degrees, with the second 0.003 higher than the first.
                        CasinoProps.Card(tableCards, card, sp + across * (c * 0.05f - 0.025f) + Vector3.up * (0.785f + c * 0.003f),
                                         yaw + (c == 0 ? -6f : 6f), faceUp: open);
                    }
                }
                // Chips in front of a seat show its current street bet; the centre stack shows
                // Pot, which already includes those bets.
                if (s.bet > 0) CasinoProps.Chips(tableCards, s.bet, SeatLocal(i, 0.24f) + Vector3.up * 0.785f);
            }
            if (button >= 0 && button < SeatCount && dealerButton != null)
                dealerButton.localPosition = SeatLocal(button, 0.30f) + new Vector3(0.09f, 0.790f, 0.06f);
        }

        // ==================== CasinoGame interface ================================

        public byte Phase => phase;
        public int TurnSeat => turn;
        public int Button => button;
        public int CurrentBet => currentBet;
        public int MinRaise => minRaise;
        public double PhaseEnd => phaseEnd;
        public int HandId => handId;
        public string LastResult => lastResult;
        /// <summary>
        /// VIP tables play 10/20 blinds with 500 to 2000 buy-ins; normal tables play 1/2 with 50 to
        /// 200.
        /// </summary>
        public int SmallBlind => vip ? 10 : 1;
        public int BigBlind => vip ? 20 : 2;
        public int MinBuyIn => vip ? 500 : 50;
        public int MaxBuyIn => vip ? 2000 : 200;
        /// <summary>
        /// Sum of every seat's hand total, including the current street; it reads 0 after
        /// ClearCommitted.
        /// </summary>
        public int Pot { get { int t = 0; foreach (var s in seats) t += s.total; return t; } }

        public override string InteractPrompt =>
            MySeat() >= 0 || FreeSeat() >= 0 ? "[E] Play poker  (blinds " + CasinoUI.Money(SmallBlind) + "/" + CasinoUI.Money(BigBlind) + ")" : "The poker table is full";
        public override bool CanInteract(PlayerInteractor interactor) => base.CanInteract(interactor) && (MySeat() >= 0 || FreeSeat() >= 0);

        private void Awake() => BuildVisual();

        public override void OnStartServer()
        {
            base.OnStartServer();
            seats.Clear();
            for (int i = 0; i < SeatCount; i++) seats.Add(new PokerSeat { name = string.Empty, action = string.Empty, shown = new byte[0] });
            // XORing the name's hash into the tick count gives differently named tables different
            // seeds.
            deck = new Cards.Shoe(1, Environment.TickCount ^ name.GetHashCode());
            ServerPlayerLeaving += OnPlayerLeaving;
        }

        public override void OnStopServer()
        {
            ServerPlayerLeaving -= OnPlayerLeaving;
            base.OnStopServer();
        }

        [Server]
        private void OnPlayerLeaving(GameObject player)
        {
            var id = player.GetComponent<NetworkIdentity>();
            // SeatOf returns -1 for a player with no seat here, and ServerStandUp then does
            // nothing.
            if (id != null) ServerStandUp(SeatOf(id.netId), "leaves the island");
        }

        /// <summary>Local offsets of the six stools around the oval, seat 0 at +X.</summary>
        public static Vector3 SeatLocal(int i, float scale = 1f)
        {
            Vector3[] pts =
            {
                new Vector3(2.05f, 0f, 0f),
                new Vector3(0.95f, 0f, 1.35f),
                new Vector3(-0.95f, 0f, 1.35f),
                new Vector3(-2.05f, 0f, 0f),
                new Vector3(-0.95f, 0f, -1.35f),
                new Vector3(0.95f, 0f, -1.35f),
            };
            // Seats are a fixed ring on the table's local XZ plane, and scale pulls them inward:
            // 0.34 for cards, 0.24 for bet chips, 0.30 for the dealer button. i must be 0 to 5.
            return pts[i] * scale;
        }

        public int MySeat()
        {
            uint me = CasinoBank.LocalNetId();
            // Returns -1 when the local net id is 0, or when the local player only holds a seat
            // marked leaving.
            if (me == 0) return -1;
            for (int i = 0; i < seats.Count; i++)
                if (seats[i].used && !seats[i].bot && seats[i].netId == me && !seats[i].leaving) return i;
            return -1;
        }

        public int FreeSeat()
        {
            for (int i = 0; i < seats.Count; i++) if (!seats[i].used) return i;
            // A bot's chair counts as available because CmdSit can evict a bot, though CmdSit only
            // does so when that bot is not in a running hand.
            for (int i = 0; i < seats.Count; i++) if (seats[i].bot) return i;   // a human takes over a bot's chair
            return -1;
        }

        private int SeatOf(uint netId)
        {
            // Matches humans only. Unlike MySeat it also matches seats marked leaving, so CmdSit
            // refuses a leaving player until that seat is cleared.
            for (int i = 0; i < seats.Count; i++) if (seats[i].used && !seats[i].bot && seats[i].netId == netId) return i;
            return -1;
        }

        protected override bool TryJoin(PlayerInteractor interactor) { return true; }
        protected override void SendLeave() => CmdLeave();
        protected override void OpenUI() => PokerUI.Open(this);
        protected override void CloseUI() => PokerUI.Close(this);

        protected override void ViewPose(out Vector3 pos, out Quaternion rot, out float fov)
        {
            int s = MySeat();
            // Seated players view from just behind their stool, 1.85 above it; everyone else uses
            // a fixed point on the +Z side. The aim point is the table centre shifted 12% of the
            // seat offset away from the viewer.
            Vector3 seatLocal = s >= 0 ? SeatLocal(s, 1.15f) : new Vector3(0f, 0f, 1.9f);
            pos = transform.TransformPoint(seatLocal + Vector3.up * 1.85f);
            Vector3 aim = transform.TransformPoint(new Vector3(0f, 0.72f, 0f) - seatLocal * 0.12f);
            rot = Quaternion.LookRotation(aim - pos, Vector3.up);
            fov = 58f;
        }

        /// <summary>
        /// Client entry points; both forward to server commands that validate the sender.
        /// </summary>
        public void BuyIn(int amount) => CmdSit(amount);
        public void Act(int action, int raiseTo = 0) => CmdAct(action, raiseTo);

        [TargetRpc]
        private void TargetHole(NetworkConnectionToClient target, int hand, byte a, byte b)
        {
            myHoleHand = hand;
            // Arrives only on the seat owner's connection.
            MyHole = new[] { a, b };
            GameAudio.Play("card", 0.5f);
        }

        [ClientRpc]
        private void RpcLog(string line, int seat, int emote)
        {
            Log.Add(line);
            // Keeps the 40 most recent lines.
            if (Log.Count > 40) Log.RemoveAt(0);
            // Emote 0 only logs; a positive emote plays on the bot avatar at that seat when one
            // exists.
            if (seat >= 0 && emote > 0 && botRigs != null && seat < botRigs.Length && botRigs[seat] != null)
                botRigs[seat].PlayEmote(emote);
        }

        [ClientRpc]
        private void RpcSound(string clip)
            => GameAudio.PlayAt(clip, transform.position + Vector3.up, 0.7f, 1f);

        /// <summary>Your two cards when they're yours, everyone's two at showdown; null while they're still in the air.</summary>
        public byte[] HoleFor(int seat)
        {
            if (seat < 0 || seat >= seats.Count) return null;
            var s = seats[seat];
            // Revealed cards take priority.
            if (s.shown != null && s.shown.Length == 2) return s.shown;
            // The local copy counts only when its hand id matches the current hand.
            if (seat == MySeat() && myHoleHand == handId && s.inHand) return MyHole;
            return null;
        }

        [Command(requiresAuthority = false)]
        private void CmdSit(int buyIn, NetworkConnectionToClient sender = null)
        {
            // Joining needs an open casino and the player within 8 units, as judged by
            // ServerReach.Near.
            if (sender?.identity == null || !CasinoSchedule.IsOpen || !ServerReach.Near(sender, transform.position, 8f)) return;
            GameObject player = sender.identity.gameObject;
            if (SeatOf(sender.identity.netId) >= 0) return;
            // The requested buy-in is clamped, so a request of 10 at a normal table becomes 50.
            buyIn = Mathf.Clamp(buyIn, MinBuyIn, MaxBuyIn);
            if (vip && !CasinoBank.IsVipEligible(player)) return;

            int free = -1;
            // An empty chair is preferred; a bot gives way only when there is none.
            for (int i = 0; i < seats.Count && free < 0; i++) if (!seats[i].used) free = i;
            if (free < 0)   // no empty chairs - the first bot not busy with a hand makes room
            {
                for (int i = 0; i < seats.Count; i++)
                {
                    if (!seats[i].bot) continue;
                    // phase > Between covers Preflop through Showdown, so a bot holding cards is
                    // not evicted until ServerEndHand clears inHand.
                    if (seats[i].inHand && phase > Between) continue;   // its hand isn't over yet
                    free = i;
                    ServerLog(seats[i].name + " gets up to make room.");
                    break;
                }
            }
            if (free < 0) { CasinoBank.Tell(player, "The poker table is full this hand - try again in a moment."); return; }

            var eco = player.GetComponent<PlayerEconomy>();
            // The chair is only written after ServerTrySpend succeeds.
            if (eco == null || !eco.ServerTrySpend(buyIn)) { CasinoBank.Tell(player, "Not enough cash for that buy-in."); return; }
            if (vip) CasinoBank.Stat(player, StatKey.VipBets);
            // The recorded buy-in is later passed to CasinoBank.Pay when the player stands up.
            buyIns[sender.identity.netId] = buyIn;
            seats[free] = new PokerSeat { used = true, netId = sender.identity.netId, name = CasinoBank.NameOf(player),
                                          stack = buyIn, action = "joined", shown = new byte[0] };
            ServerLog(CasinoBank.NameOf(player) + " sits down with " + CasinoUI.Money(buyIn) + ".");
            RpcSound("chips");
        }

        [Command(requiresAuthority = false)]
        private void CmdLeave(NetworkConnectionToClient sender = null)
        {
            if (sender?.identity == null) return;
            ServerStandUp(SeatOf(sender.identity.netId), "cashes out");
        }

        [Server]
        private void ServerStandUp(int s, string verb)
        {
            // -1 from SeatOf means there is nothing to do.
            if (s < 0) return;
            var v = seats[s];
            GameObject player = CasinoBank.PlayerByNetId(v.netId);
            if (v.stack > 0 && player != null)
            {
                int buyIn;
                // With no recorded buy-in, the stack itself is passed as the buy-in value.
                if (!buyIns.TryGetValue(v.netId, out buyIn)) buyIn = v.stack;
                CasinoBank.Pay(player, v.stack, buyIn);
                ServerLog(v.name + " " + verb + " with " + CasinoUI.Money(v.stack) + ".");
            }
            // The stack goes to zero even when the player object is gone and nothing was paid;
            // chips already bet stay in the pot through total.
            buyIns.Remove(v.netId);
            v.stack = 0;
            // During betting, a leaver with live cards folds. If it was their turn the action
            // moves on; otherwise a fold-win is checked, since they may have been the last
            // opponent.
            if (v.inHand && !v.folded && phase >= Preflop && phase <= River)
            {
                v.folded = true;
                v.leaving = true;
                v.action = "left";
                seats[s] = v;
                if (turn == s) ServerAfterAction(s);
                else ServerCheckHandOver();
            }
            else if (v.inHand && phase >= Preflop && phase <= Showdown)
            {
                v.leaving = true;            // finishes this hand off sitting in, then gets cleared
                seats[s] = v;
            }
            else seats[s] = new PokerSeat { name = string.Empty, action = string.Empty, shown = new byte[0] };
        }

        [Server]
        private void ServerLog(string line, int seat = -1, int emote = 0)
        {
            // Every log line goes to clients through RpcLog; seat and emote let a bot avatar
            // animate with the line.
            RpcLog(line, seat, emote);
        }
    }
}
