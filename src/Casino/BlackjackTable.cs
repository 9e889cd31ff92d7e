/*
 * Runs a networked four-seat blackjack table: the server owns the shoe, the hidden hole card and
 * every rule, while the seats, the dealer's visible cards, the phase, whose turn it is and the
 * current deadline are synced to clients. Clients act only through commands (sit, leave, bet, hit,
 * stand, double), which the server checks against the sender's seat and the current phase before
 * it changes the seat list. Each frame ServerTick first frees seats whose players are gone or more
 * than 8 units away. It then moves the round through Waiting, BettingPhase, Dealing, Turns,
 * DealerTurn and Payout, and back through ServerResetRound; a dealer blackjack skips from the deal
 * straight to settlement. Stakes and doubles are taken through CasinoBank.TryBet, and refunds and
 * winnings go out through CasinoBank.Pay. Every instance then redraws cards and chips whenever a
 * signature of the dealer's cards and each seat's cards and bet changes.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Interaction.Jobs;
using WeedGame.Player;

namespace WeedGame.Casino
{
    /// <summary>
    /// 4-seat blackjack. 6-deck shoe, dealer stands on all 17s, blackjack
    /// pays 3:2, double any two cards. The dealer's hole card is face down
    /// until it's their turn, so it's dealt hidden.
    /// </summary>
    public class BlackjackTable : CasinoGame
    {
        /// <summary>
        /// Also sets the angular spacing in SeatLocal, which divides by SeatCount - 1.
        /// </summary>
        public const int SeatCount = 4;
        /// <summary>
        /// Seconds the acting player has to decide; ServerHit restarts this clock after every card
        /// that leaves the hand still playing.
        /// </summary>
        public const float TurnSeconds = 20f;
        /// <summary>
        /// Length of the betting window that the first stake opens. ServerTick also subtracts it
        /// from phaseEnd to find when the window began.
        /// </summary>
        public const float BetWindow = 10f;

        /// <summary>
        /// One entry per chair, created in OnStartServer; netId 0 marks an empty chair. Entries are
        /// read, changed and written back by index, and that write is what lets the SyncList record
        /// the change.
        /// </summary>
        public readonly SyncList<BjSeat> seats = new SyncList<BjSeat>();
        /// <summary>
        /// Index 0 is the up card and index 1 holds Cards.None until the hole card is written in.
        /// Any later entries are cards the dealer draws.
        /// </summary>
        public readonly SyncList<byte> dealer = new SyncList<byte>(); // shown cards only; hole appears later
        /// <summary>
        /// Holds one of the phase constants below and decides which branch of ServerTick runs.
        /// </summary>
        [SyncVar] private byte phase;
        /// <summary>
        /// Index of the seat whose turn it is, or -1 when no player is acting.
        /// </summary>
        [SyncVar] private int turn = -1;
        /// <summary>
        /// Network-time deadline whose meaning depends on the phase: the end of the betting window,
        /// the acting player's timeout, or the end of the payout display.
        /// </summary>
        [SyncVar] private double phaseEnd;
        public byte Phase => phase;
        public int Turn => turn;
        public double PhaseEnd => phaseEnd;

        /// <summary>
        /// VIP tables use 100-1000 and normal tables 5-100. ChipValues builds a new array on each
        /// read.
        /// </summary>
        public int MinBet => vip ? 100 : 5;
        public int MaxBet => vip ? 1000 : 100;
        public int[] ChipValues => vip ? new[] { 100, 250, 500, 1000 } : new[] { 5, 10, 25, 50, 100 };

        // hole card is the server's private business until the dealer acts
        private byte hole = Cards.None;

        /// <summary>
        /// Phase values, in the order a round normally passes through them.
        /// </summary>
        public const byte Waiting = 0, BettingPhase = 1, Dealing = 2, Turns = 3, DealerTurn = 4, Payout = 5;
        /// <summary>
        /// Alternate names for phase values. Betting equals the Waiting value, not BettingPhase,
        /// and Busted takes its value from BjState.Bust.
        /// </summary>
        public const byte Betting = Waiting, Starting = BettingPhase, Play = Turns, Busted = BjState.Bust;
        /// <summary>
        /// Created only in OnStartServer, so it is null on a pure client.
        /// </summary>
        private Cards.Shoe shoe;
        /// <summary>
        /// Server-only pacing time for the Dealing pause and each dealer draw. It is not synced.
        /// </summary>
        private double nextStep;

        private Transform cardsRoot;
        /// <summary>
        /// Starts empty, which never equals a real signature because every signature contains at
        /// least '|'. The first refresh therefore always draws.
        /// </summary>
        private string shownSig = string.Empty;

        /// <summary>
        /// Runs on server and clients alike, so every instance has the table mesh and cardsRoot
        /// before any refresh.
        /// </summary>
        private void Awake()
        {
            BuildVisual();
        }

        public override void OnStartServer()
        {
            // Builds a 6-deck shoe with a fresh random seed and puts SeatCount empty entries in
            // place. The seat list is cleared first so it never holds more than four entries.
            base.OnStartServer();
            shoe = new Cards.Shoe(6, RandomSeed());
            seats.Clear();
            for (int i = 0; i < SeatCount; i++)
                seats.Add(new BjSeat { cards = new byte[0], name = string.Empty });
        }

        /// <summary>
        /// Reads four bytes from the cryptographic generator and reinterprets them as an int, which
        /// may be negative.
        /// </summary>
        private static int RandomSeed()
        {
            var bytes = new byte[4];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return System.BitConverter.ToInt32(bytes, 0);
        }

        public int MySeat()
        {
            // Client-side lookup: a local net id of 0 means there is no local player yet, and that
            // reports as not seated.
            uint id = CasinoBank.LocalNetId();
            if (id == 0) return -1;
            for (int i = 0; i < seats.Count; i++) if (seats[i].netId == id) return i;
            return -1;
        }
        private int FreeSeat()
        {
            // Returns the lowest-index empty chair, or -1 when all four are taken.
            for (int i = 0; i < seats.Count; i++) if (seats[i].netId == 0) return i;
            return -1;
        }
        private int SeatOf(uint netId)
        {
            for (int i = 0; i < seats.Count; i++) if (seats[i].netId == netId) return i;
            return -1;
        }

        /// <summary>
        /// Offered while a chair is free or the local player already holds one, with the felt
        /// limits shown, for example 5-100 on a normal table.
        /// </summary>
        public override string InteractPrompt =>
            (FreeSeat() >= 0 || MySeat() >= 0)
                ? "[E] Sit down at blackjack  (" + CasinoUI.Money(MinBet) + "-" + CasinoUI.Money(MaxBet) + ")"
                : "The blackjack table is full";

        public override bool CanInteract(PlayerInteractor interactor)
            => base.CanInteract(interactor) && (FreeSeat() >= 0 || MySeat() >= 0);

        protected override bool TryJoin(PlayerInteractor interactor)
        {
            // Checked on the client only for the notice; CmdSit repeats every check on the server.
            if (MySeat() < 0 && FreeSeat() < 0)
            {
                HudNotice.Show("The table is full - try again after this hand.");
                return false;
            }
            CmdSit();
            return true;
        }
        protected override void SendLeave() => CmdLeave();
        protected override void OpenUI() => BlackjackUI.Open(this);
        protected override void CloseUI() => BlackjackUI.Close(this);

        protected override void ViewPose(out Vector3 pos, out Quaternion rot, out float fov)
        {
            // Seated players view from their own chair. SeatLocal(seat, 2.1) scaled by 0.8 puts
            // the camera 1.68 from the table origin and 1.75 up, looking at a point 0.75 up and
            // 0.35 toward the players.
            int seat = MySeat();
            Vector3 from = seat >= 0 ? SeatLocal(seat, 2.1f) : new Vector3(0, 0, 2.1f);
            pos = transform.TransformPoint(from * 0.8f + Vector3.up * 1.75f);
            Vector3 toward = transform.TransformPoint(new Vector3(0, 0.75f, 0.35f));
            rot = Quaternion.LookRotation(toward - pos, Vector3.up);
            fov = 52f;
        }

        /// <summary>
        /// The action codes 0, 1 and 2 are the ones CmdAction decodes as hit, stand and double.
        /// </summary>
        public void Bet(int amount) => CmdBet(amount);
        public void Hit() => CmdAction(0);
        public void Stand() => CmdAction(1);
        public void Double() => CmdAction(2);

        // seats spread across the table's arc, in the table's local space
        public static Vector3 SeatLocal(int i, float radius = 1.55f)
        {
            // Seats span -52 to +52 degrees. With four seats the angles are -52, about -17.3,
            // about 17.3 and 52. Seat 0 at radius 1.55 lands near x 1.22, z 0.95, on the +x side.
            float a = Mathf.Lerp(-52f, 52f, i / (float)(SeatCount - 1)) * Mathf.Deg2Rad;
            return new Vector3(-Mathf.Sin(a) * radius, 0f, Mathf.Cos(a) * radius);
        }

        // server: a seated player might just leave (walk away, log off,
        // die) - free their chair and, if it's their turn, move on
        [Server]
        private void ServerFreeSeat(int s)
        {
            // SeatOf returns -1 for an unseated sender, so leaving without a seat does nothing.
            if (s < 0) return;
            var cur = seats[s];

            // mid-hand states: refund what's unsettled and let the table
            // empty out cleanly
            if (cur.state == BjSeat.Bet
                && (phase == Waiting || phase == BettingPhase))
                CasinoBank.Pay(CasinoBank.PlayerByNetId(cur.netId), cur.bet, cur.bet);
            else if (cur.state == BjSeat.Playing || cur.state == BjSeat.Standing
                     || cur.state == BjSeat.Bust || cur.state == BjSeat.Natural)
            {
                // The seat stays occupied so ServerSettle still pays the hand. ServerTick skips
                // its distance check, and if it is their turn the Turns branch sees this id and
                // moves on.
                leftMidHand.Add(cur.netId);
                if (cur.state == BjSeat.Playing) cur.state = BjSeat.Standing;
                seats[s] = cur;
                return;
            }
            // Seats with no live hand are emptied outright. Seats that already lost their stake to
            // a deal fall through here too, with no refund.
            seats[s] = new BjSeat { cards = new byte[0], name = string.Empty };
        }

        [Command(requiresAuthority = false)]
        private void CmdSit(NetworkConnectionToClient sender = null)
        {
            // Sitting needs a player object, an open casino and the sender within 8 units of the
            // table, as ServerReach checks it.
            if (sender?.identity == null || !CasinoSchedule.IsOpen) return;
            if (!ServerReach.Near(sender, transform.position, 8f)) return;
            // A player holds at most one chair.
            if (SeatOf(sender.identity.netId) >= 0) return;
            int free = FreeSeat();
            if (free < 0) return;
            var s = seats[free];
            s.netId = sender.identity.netId;
            s.name = CasinoBank.NameOf(sender.identity.gameObject);
            s.bet = 0;
            s.cards = new byte[0];
            // Betting means seated without a stake: ServerDeal skips the seat, and it keeps an
            // early deal from starting.
            s.state = BjSeat.Betting;
            s.result = BjResult.None;
            seats[free] = s;
        }

        [Command(requiresAuthority = false)]
        private void CmdLeave(NetworkConnectionToClient sender = null)
        {
            if (sender?.identity == null) return;
            ServerFreeSeat(SeatOf(sender.identity.netId));
        }

        [Command(requiresAuthority = false)]
        private void CmdBet(int amount, NetworkConnectionToClient sender = null)
        {
            if (sender?.identity == null) return;
            // Stakes are only taken before the deal.
            if (phase != Waiting && phase != BettingPhase) return;
            int my = SeatOf(sender.identity.netId);
            if (my < 0) return;
            var s = seats[my];
            // With normal limits a stake of 95 plus 10 makes 105, which is over 100 and rejected.
            // A top-up of 3 on a stake of 5 is accepted, making 8.
            if (amount <= 0 || s.bet + amount > MaxBet) return;
            // first bet of the round has to meet the felt's minimum -
            // after that, top- ups can be any size up to the max
            if (s.bet == 0 && amount < MinBet) return;
            // The bank takes the money first. If it refuses, the seat is left untouched.
            if (!CasinoBank.TryBet(sender, transform.position, amount, vip, out _)) return;
            s.bet += amount;
            s.state = BjSeat.Bet;
            seats[my] = s;
            // Only the first stake of a round opens the window; later stakes do not extend
            // phaseEnd.
            if (phase == Waiting)
            {
                phase = BettingPhase;
                phaseEnd = NetworkTime.time + BetWindow;
            }
            RpcSound("chips");
        }

        [Command(requiresAuthority = false)]
        private void CmdAction(int action, NetworkConnectionToClient sender = null)
        {
            if (sender?.identity == null) return;
            // Only the seat named by turn may act, and only while it is still Playing.
            if (phase != Turns || turn < 0) return;
            int my = SeatOf(sender.identity.netId);
            if (my != turn) return;
            var s = seats[my];
            if (s.state != BjSeat.Playing) return;
            if (action == 0) ServerHit(my);   // hit
            else if (action == 1) { s.state = BjSeat.Standing; seats[my] = s; ServerNextTurn(); }
            else if (action == 2 && s.cards.Length == 2)
            {
                // double: pay again, one card, then done
                if (!CasinoBank.TryBet(sender, transform.position, s.bet, vip, out _)) return;
                // A second stake equal to the current one was just taken, so 20 becomes 40.
                s.bet *= 2;
                seats[my] = s;
                // A card that busts or makes 21 makes ServerHit end the turn itself. The turn is
                // forced to end here only if the hand is still Playing, so it never advances
                // twice.
                ServerHit(my);
                s = seats[my];
                if (s.state == BjSeat.Playing) { s.state = BjSeat.Standing; seats[my] = s; ServerNextTurn(); }
            }
        }

        [Server]
        private void ServerHit(int s)
        {
            // Called only for a Playing seat on its turn. It ends the hand on a bust, on exactly
            // 21, or once the hand holds 8 cards.
            var cur = seats[s];
            cur.cards = Append(cur.cards, shoe.Draw());
            int t = Cards.BlackjackTotal(cur.cards, out _);
            RpcSound("card");
            if (t > 21) cur.state = BjSeat.Bust;
            else if (t == 21 || cur.cards.Length >= 8) cur.state = BjSeat.Standing;
            seats[s] = cur;
            // A finished hand hands the turn on; otherwise the acting player gets a fresh 20
            // seconds.
            if (cur.state != BjSeat.Playing) ServerNextTurn();
            else phaseEnd = NetworkTime.time + TurnSeconds; // still deciding, clock keeps going
        }

        [Server]
        private void ServerNextTurn()
        {
            // Always scans from seat 0. Finished hands leave the Playing state, so this still
            // walks the seats in order. With none left it reveals the hole card and starts the
            // dealer's draws after 0.8 seconds.
            for (int i = 0; i < seats.Count; i++)
                if (seats[i].state == BjSeat.Playing)
                {
                    turn = i;
                    phaseEnd = NetworkTime.time + TurnSeconds;
                    return;
                }
            // everyone's done - dealer's turn
            turn = -1;
            phase = DealerTurn;
            nextStep = NetworkTime.time + 0.8;
            // Writing the private card into the synced list is what makes the hole card visible to
            // clients.
            if (dealer.Count > 1) dealer[1] = hole; // reveal the hole card
            RpcSound("card");
        }

        private static byte[] Append(byte[] a, byte c)
        {
            // Builds a new array rather than resizing, so each seat write-back carries a new card
            // array.
            var r = new byte[a.Length + 1];
            System.Array.Copy(a, r, a.Length);
            r[a.Length] = c;
            return r;
        }

        [Server]
        private void ServerDeal()
        {
            // The shoe is reshuffled before a deal once more than three quarters of it is used.
            if (shoe.Used > 0.75f) { shoe.Shuffle(); RpcSound("shuffle"); }
            dealer.Clear();
            bool anyone = false;
            for (int i = 0; i < seats.Count; i++)
            {
                var s = seats[i];
                // Only seats holding a stake get cards. Two-card 21s become Natural and never take
                // a turn.
                if (s.state != BjSeat.Bet) continue;
                s.cards = new[] { shoe.Draw(), shoe.Draw() };
                s.result = BjResult.None;
                s.payout = 0;
                s.state = Cards.IsNatural(s.cards) ? BjSeat.Natural : BjSeat.Playing;
                if (s.state == BjSeat.Natural)
                    CasinoBank.Stat(CasinoBank.PlayerByNetId(s.netId), StatKey.BlackjackNaturals, 1);
                seats[i] = s;
                anyone = true;
            }
            // No stakes left, for example after every bettor walked away, so the round returns to
            // Waiting without dealing the dealer.
            if (!anyone) { phase = Waiting; return; }

            byte d0 = shoe.Draw();
            // The hole card stays in the private field, and clients get Cards.None in its slot.
            hole = shoe.Draw();
            dealer.Add(d0);           // up card, visible
            dealer.Add(Cards.None);          // hole, hidden until the dealer's turn
            RpcSound("card");

            // A dealer natural is checked at once, so hands are settled without any player turns.
            if (Cards.IsNatural(new[] { d0, hole }))
            {
                // dealer blackjack: everyone who doesn't match it loses,
                // naturals push
                dealer[1] = hole;
                ServerSettle();
                return;
            }

            // A 1.2 second pause before ServerTick hands out the first turn.
            phase = Dealing;
            nextStep = NetworkTime.time + 1.2;
        }

        // dealer reveal-and-drew, now settle bets against the final hands
        [Server]
        private void ServerSettle()
        {
            // Settles from the dealer list, which by now holds the real hole card. The checks run
            // in order: a player bust loses even against a dealer bust, a player natural beats any
            // non-natural, and a dealer natural pushes only against a player natural.
            var dhand = new List<byte>(dealer);
            int dtotal = Cards.BlackjackTotal(dhand, out _);
            bool dealerNatural = Cards.IsNatural(dhand);
            bool dealerBust = dtotal > 21;

            for (int i = 0; i < seats.Count; i++)
            {
                var s = seats[i];
                if (s.cards == null || s.cards.Length == 0 || s.bet <= 0) continue;
                int t = Cards.BlackjackTotal(s.cards, out _);
                byte res; int payout = 0;

                if (s.state == BjSeat.Bust) res = BjSeat.Lose;
                else if (s.state == BjSeat.Natural && !dealerNatural)
                {
                    res = BjSeat.Blackjack;
                    // Integer division rounds the bonus down. A stake of 10 pays 10 + 15 = 25, and
                    // a stake of 5 pays 5 + 7 = 12.
                    payout = s.bet + s.bet * 3 / 2; // stake back + 3:2
                }
                else if (dealerNatural) res = s.state == BjSeat.Natural ? BjSeat.Push : BjSeat.Lose;
                else if (dealerBust || t > dtotal) res = BjSeat.Win;
                else if (t == dtotal) res = BjSeat.Push;
                else res = BjSeat.Lose;

                // A win returns twice the stake and a push returns the stake; a loss pays nothing.
                if (res == BjSeat.Win) payout = s.bet * 2;
                if (res == BjSeat.Push) payout = s.bet;
                s.result = res;
                s.payout = payout;
                seats[i] = s;
                // The stake goes along with the payout, and the bank is only called when something
                // is owed.
                if (payout > 0) CasinoBank.Pay(CasinoBank.PlayerByNetId(s.netId), payout, s.bet);
            }
            // Results stay on the felt for 4.5 seconds before ServerResetRound.
            phase = Payout;
            phaseEnd = NetworkTime.time + 4.5;
            RpcSound("chips");
        }

        [Server]
        private void ServerResetRound()
        {
            // Runs at the end of Payout. It clears the dealer, empties chairs whose players left
            // mid-hand, and returns everyone else to Betting with no stake.
            dealer.Clear();
            hole = Cards.None;
            for (int i = 0; i < seats.Count; i++)
            {
                var s = seats[i];
                // anyone who was walked away from mid-hand leaves when we reset
                if (leftMidHand.Contains(s.netId) || s.netId == 0)
                {
                    // The leave recorded mid-hand completes here, after the hand has been paid.
                    seats[i] = new BjSeat { cards = new byte[0], name = string.Empty };
                    continue;
                }
                s.bet = 0;
                s.cards = new byte[0];
                s.state = BjSeat.Betting;
                s.result = BjResult.None;
                s.payout = 0;
                seats[i] = s;
            }
            // Cleared only after the loop above has used it for this round.
            leftMidHand.Clear();
            phase = Waiting;
            turn = -1;
        }

        /// <summary>
        /// Server only, once per frame. It checks seat occupancy first so that departures are
        /// handled before the phase logic runs.
        /// </summary>
        private void ServerTick()
        {
            for (int i = 0; i < seats.Count; i++)
            {
                uint nid = seats[i].netId;
                if (nid == 0 || leftMidHand.Contains(nid)) continue;
                var who = CasinoBank.PlayerByNetId(nid);
                // 64 is 8 squared, so a player missing or more than 8 units from the table loses
                // the seat.
                if (who == null || (who.transform.position - transform.position).sqrMagnitude > 64f)
                    ServerFreeSeat(i);
            }

            double now = NetworkTime.time;
            switch (phase)
            {
                case BettingPhase:
                    // allBet turns false while any seated player has no stake, and anyBet is true
                    // if any seat holds one.
                    bool allBet = true; bool anyBet = false;
                    for (int i = 0; i < seats.Count; i++)
                    {
                        if (seats[i].state == BjSeat.Betting) allBet = false;
                        if (seats[i].state == BjSeat.Bet) anyBet = true;
                    }
                    // With nobody holding a stake the window closes. Otherwise the deal comes at
                    // the deadline, or sooner once nobody is waiting to bet. The window began at
                    // phaseEnd - BetWindow, so a first stake at t=0 makes an early deal possible
                    // from t=1.5, with the latest at t=10.
                    if (!anyBet) phase = Waiting;
                    else if (now >= phaseEnd || (allBet && now >= phaseEnd - BetWindow + 1.5)) ServerDeal();
                    // This runs on every tick of the betting phase, after any deal made on this
                    // same tick.
                    if (!CasinoSchedule.IsOpen) ServerRefundAll();
                    break;
                case Dealing:
                    // Ends the dealing pause and gives the turn to the first Playing seat.
                    if (now >= nextStep) { phase = Turns; turn = -1; ServerNextTurnFromStart(); }
                    break;
                case Turns:
                    // timed out or logged off on their turn - stands on what they have
                    if (turn >= 0 && (now >= phaseEnd || leftMidHand.Contains(seats[turn].netId)))
                    {
                        // A timed-out or departed player stands on the cards they hold.
                        var s = seats[turn];
                        s.state = BjSeat.Standing;
                        seats[turn] = s;
                        ServerNextTurn();
                    }
                    break;
                case DealerTurn:
                    // The dealer draws one card per 0.8 seconds while at least one standing or
                    // natural hand remains and the total is under 17: 16 draws, 17 settles. If
                    // every hand busted, settlement happens without drawing.
                    if (now >= nextStep)
                    {
                        bool anyLive = false;
                        foreach (var s in seats) if (s.state == BjSeat.Standing || s.state == BjSeat.Natural) anyLive = true;
                        int total = Cards.BlackjackTotal(new List<byte>(dealer), out _);
                        if (anyLive && total < 17) // stands on all 17s
                        {
                            dealer.Add(shoe.Draw());
                            RpcSound("card");
                            nextStep = now + 0.8;
                        }
                        else ServerSettle();
                    }
                    break;
                case Payout:
                    // Once the results have been shown, the table resets for the next round.
                    if (now >= phaseEnd) ServerResetRound();
                    break;
            }
        }

        [Server]
        private void ServerNextTurnFromStart()
        {
            for (int i = 0; i < seats.Count; i++)
                if (seats[i].state == BjSeat.Playing)
                {
                    turn = i;
                    phaseEnd = NetworkTime.time + TurnSeconds;
                    return;
                }
            ServerNextTurn();
        }

        [Server]
        private void ServerRefundAll()
        {
            for (int i = 0; i < seats.Count; i++)
            {
                var s = seats[i];
                if (s.state == BjSeat.Bet && s.bet > 0)
                    CasinoBank.Pay(CasinoBank.PlayerByNetId(s.netId), s.bet, s.bet);
                s.bet = 0;
                s.state = s.netId == 0 ? BjSeat.Empty : BjSeat.Betting;
                seats[i] = s;
            }
            phase = Waiting;
        }

        /// <summary>
        /// Plays the named clip on every client, slightly above the table.
        /// </summary>
        [ClientRpc]
        private void RpcSound(string clip) => GameAudio.PlayAt(clip, transform.position + Vector3.up, 0.7f);

        protected override void Update()
        {
            // The server advances the round before the redraw, so a host sees this frame's changes
            // at once.
            base.Update();
            if (isServer) ServerTick();
            RefreshCards();
        }

        private void BuildVisual()
        {
            // Builds the felt, rail, tray, shoe, signs, four betting spots and stools under a
            // "Visual" node. Cards are spawned later under cardsRoot.
            var v = JobKit.Node(transform, "Visual");
            var wood = CasinoProps.WoodMat;
            var feltMat = CasinoProps.Felt(vip);
            var trim = JobKit.Mat(new Color(0.12f, 0.06f, 0.04f), 0.5f);

            JobKit.Box(v, "Pedestal", wood, new Vector3(0, 0.38f, 0.45f), new Vector3(1.4f, 0.72f, 0.5f));
            JobKit.MeshAt(v, "Top", CasinoProps.ArcSlab(0f, 1.2f, -90f, 90f, 0.06f, 32), feltMat, new Vector3(0, 0.74f, 0));
            JobKit.MeshAt(v, "Rail", CasinoProps.ArcSlab(1.12f, 1.34f, -90f, 90f, 0.09f, 32), trim, new Vector3(0, 0.72f, 0));
            JobKit.Box(v, "DealerEdge", wood, new Vector3(0, 0.76f, -0.03f), new Vector3(2.66f, 0.09f, 0.06f));
            JobKit.Box(v, "ChipTray", JobKit.Mat(new Color(0.1f, 0.1f, 0.1f), 0.5f), new Vector3(0, 0.805f, 0.14f), new Vector3(0.6f, 0.02f, 0.14f));
            // Decorative chip stacks in the tray; these values are not tied to any bet.
            for (int i = 0; i < 8; i++)
                CasinoProps.Chips(v, new[] { 100, 25, 5, 500, 10, 25, 100, 5 }[i] * 3, new Vector3(-0.26f + i * 0.074f, 0.815f, 0.14f));
            JobKit.Box(v, "Shoe", JobKit.Mat(new Color(0.15f, 0.12f, 0.1f), 0.4f), new Vector3(0.62f, 0.83f, 0.2f), new Vector3(0.14f, 0.12f, 0.24f));

            CasinoProps.Text(v, vip ? "VIP  BLACKJACK PAYS 3 TO 2" : "BLACKJACK PAYS 3 TO 2", new Vector3(0, 0.801f, 0.55f), new Vector3(90, 180, 0), 0.05f, CasinoProps.Brass);
            CasinoProps.Text(v, "Dealer stands on all 17s", new Vector3(0, 0.801f, 0.42f), new Vector3(90, 180, 0), 0.03f, new Color(1, 1, 1, 0.8f));

            for (int i = 0; i < SeatCount; i++)
            {
                // Betting spots sit at radius 0.85 on the same arc as the seats, with stools
                // farther out at 1.62.
                Vector3 c = SeatLocal(i, 0.85f);
                JobKit.MeshAt(v, "Spot" + i, JobKit.Annulus(0.10f, 0.012f, 48), JobKit.Mat(new Color(0.9f, 0.85f, 0.6f), 0.2f), c + Vector3.up * 0.802f);
                // a stool behind each betting spot
                Vector3 s = SeatLocal(i, 1.62f);
                JobKit.Cyl(v, "StoolPost" + i, JobKit.Metal(new Color(0.7f, 0.66f, 0.55f), 0.7f), s + Vector3.up * 0.33f, 0.03f, 0.62f);
                JobKit.Cyl(v, "Stool" + i, JobKit.Mat(vip ? new Color(0.35f, 0.05f, 0.1f) : new Color(0.14f, 0.3f, 0.2f), 0.3f), s + Vector3.up * 0.670f, 0.2f, 0.07f);
            }

            cardsRoot = JobKit.Node(v, "Cards");
        }

        private void RefreshCards()
        {
            // Returns early if the table mesh has not been built.
            if (cardsRoot == null) return;
            // cheap dirty check - sig is a string of cards and bets; only
            // rebuild cards when something actually changed
            var sb = new System.Text.StringBuilder();
            foreach (byte c in dealer) sb.Append(c).Append(',');
            sb.Append('|');
            // Each seat adds its cards and bet, and the fields are separated with ',' and '|' so
            // that different layouts give different strings.
            foreach (var s in seats) { if (s.cards != null) foreach (byte c in s.cards) sb.Append(c).Append(','); sb.Append(s.bet).Append('|'); }
            string sig = sb.ToString();
            if (sig == shownSig) return;
            shownSig = sig;

            // Any change discards every card and chip object and builds the whole layout again.
            CasinoProps.ClearChildren(cardsRoot);
            ShowHand(dealer, new Vector3(-0.08f, 0.805f, 0.22f), 180f);
            for (int i = 0; i < seats.Count; i++)
            {
                var s = seats[i];
                Vector3 c = SeatLocal(i, 0.78f);
                // cards lay flat on the felt in front of the player's spot -
                // rotate to face their seat
                float yawC = Mathf.Atan2(-c.x, -c.z) * Mathf.Rad2Deg;
                // The yaw turns local forward from this spot toward the table origin, and across
                // is the direction sideways to it.
                Vector3 across = Quaternion.Euler(0, yawC, 0) * Vector3.right;
                if (s.cards != null)
                    for (int j = 0; j < s.cards.Length; j++) // each card fanned a little across, like a real deal
                    {
                        // Card j moves 0.028 across and 0.012 back toward the player, and rises
                        // 0.0026 so that later cards lie on top of earlier ones.
                        Vector3 p = c + across * (j * 0.028f) - Quaternion.Euler(0, yawC, 0) * Vector3.forward * (j * 0.012f) + Vector3.up * (0.805f + j * 0.0026f);
                        CasinoProps.Card(cardsRoot, s.cards[j], p, yawC, true);
                    }
                // The stake is drawn as chips slightly outside the cards, at radius 0.97.
                if (s.bet > 0)
                    CasinoProps.Chips(cardsRoot, s.bet, SeatLocal(i, 0.97f) + Vector3.up * (0.8f));
            }
        }

        private void ShowHand(SyncList<byte> hand, Vector3 where, float yaw)
        {
            // The dealer's cards are laid in a row 0.075 apart. A Cards.None entry, the hidden
            // hole card, is drawn face down.
            for (int i = 0; i < hand.Count; i++)
                CasinoProps.Card(cardsRoot, hand[i], where + Vector3.right * (i * 0.075f), yaw, hand[i] != Cards.None);
        }

        // players who walked off mid-hand; their seats are cleared when the
        // round resets
        private readonly HashSet<uint> leftMidHand = new HashSet<uint>();
    }
}
