/*
 * Drives a single on-screen poker overlay for whichever table is open. Open lazily creates one
 * host object and rebuilds the panel for the given table, and Close tears the panel down only if
 * it still belongs to that table. Build lays out two groups, buy-in and play, and Update polls the
 * table every frame to show whichever group fits the player's seat state. Update also refreshes
 * the status, seats, pot, log and button states. Clicks and the 1/2 keys go to the table's Act,
 * BuyIn and Leave, while card visuals are redrawn only when a signature of the visible cards
 * changes.
 */
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WeedGame.UI;
using Text = UnityEngine.UI.Text;
using NetworkTime = Mirror.NetworkTime;

namespace WeedGame.Casino
{
    /// <summary>
    /// Poker overlay. Buy in from your wallet, then play. Cards that other seats reveal are shown
    /// on their seat over the table.
    /// </summary>
    public class PokerUI : MonoBehaviour
    {
        /// <summary>
        /// Phase codes compared against table.Phase; the betting rounds Preflop to River must stay
        /// consecutive because the turn check in Update tests the range 2 to 5.
        /// </summary>
        const int Seats = 6;
        const byte Waiting = 0;
        const byte BetweenHands = 1;
        const byte Preflop = 2;
        const byte Flop = 3;
        const byte Turn = 4;
        const byte River = 5;
        const byte Showdown = 6;

        /// <summary>
        /// One overlay is shared by every table; only its root panel is destroyed and rebuilt,
        /// while the host object stays.
        /// </summary>
        static PokerUI instance;
        PokerTable table;
        GameObject root;
        RectTransform buyInGroup, playGroup, boardRow, holeRow, seatRow;
        Text status, money, handName, logText, potText, callLabel;
        Button foldB, callB, minB, halfB, potB, allB;
        Text[] seatTexts;
        Image[] seatBgs;
        int buyIn;

        public static void Open(PokerTable t)
        {
            if (instance == null) instance = new GameObject("PokerUI").AddComponent<PokerUI>();
            instance.Build(t);
        }

        public static void Close(PokerTable t)
        {
            // A Close from a table other than the one shown is ignored, so it cannot remove
            // another table's panel.
            if (instance != null && instance.table == t && instance.root != null)
            {
                Destroy(instance.root);
                instance.root = null;
                instance.table = null;
            }
        }

        void Build(PokerTable t)
        {
            // Rebuilding replaces any earlier panel, so switching tables never leaves two panels
            // stacked.
            if (root != null) Destroy(root);
            table = t;
            // Clearing the signature makes the first Update after a rebuild redraw the cards into
            // the new, empty rows.
            cardSig = string.Empty;
            // Twice the minimum, clamped into range; with a minimum of 100 and a maximum of 150
            // this gives 150.
            buyIn = Mathf.Clamp(t.MinBuyIn * 2, t.MinBuyIn, t.MaxBuyIn);
            var panel = CasinoUI.BottomPanel("PokerPanel", new Vector2(1640f, 440f), t.Vip, out root);

            CasinoUI.Label(panel, t.Vip ? "HIGH STAKES HOLD'EM" : "TEXAS HOLD'EM", 28, TextAnchor.MiddleLeft, CasinoUI.Gold,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24f, -6f), new Vector2(420f, 38f));
            status = CasinoUI.Label(panel, "", 22, TextAnchor.MiddleCenter, Color.white, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -6f), new Vector2(760f, 38f));
            money = CasinoUI.Label(panel, "", 20, TextAnchor.MiddleRight, CasinoUI.Soft, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, -6f), new Vector2(460f, 38f));

            // The six chairs, with their stacks & what they've done.
            seatRow = UiFactory.NewRect("Seats", panel);
            UiFactory.Place(seatRow, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -48f), new Vector2(1590f, 92f));
            seatTexts = new Text[Seats];
            seatBgs = new Image[Seats];
            for (int i = 0; i < Seats; i++)
            {
                var bg = UiFactory.MakePanel(seatRow, "Seat" + i, new Color(0f, 0f, 0f, 0.30f));
                // Seats sit 266 apart and are 256 wide, leaving a 10 unit gap; six of them span
                // 5*266+256 = 1586 inside the 1590 wide row.
                UiFactory.Place(bg.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(i * 266f, 0f), new Vector2(256f, 90f));
                seatBgs[i] = bg;
                seatTexts[i] = CasinoUI.Label(bg.transform, "", 17, TextAnchor.MiddleLeft, Color.white, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(240f, 86f));
            }

            boardRow = UiFactory.NewRect("Board", panel);
            UiFactory.Place(boardRow, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-120f, 150f), new Vector2(460f, 130f));
            potText = CasinoUI.Label(panel, "", 26, TextAnchor.MiddleCenter, CasinoUI.Gold, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-120f, 112f), new Vector2(460f, 34f));
            logText = CasinoUI.Label(panel, "", 16, TextAnchor.LowerLeft, CasinoUI.Soft, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 150f), new Vector2(520f, 140f));

            playGroup = UiFactory.NewRect("Play", panel);
            UiFactory.Stretch(playGroup, 0f);
            holeRow = UiFactory.NewRect("Hole", playGroup);
            UiFactory.Place(holeRow, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(24f, 18f), new Vector2(230f, 170f));
            handName = CasinoUI.Label(playGroup, "", 20, TextAnchor.MiddleLeft, Color.white, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(262f, 150f), new Vector2(300f, 30f));

            // Handlers read the table field when clicked, not when built, so they act on whichever
            // table the overlay currently holds.
            foldB = CasinoUI.Button(playGroup, "Fold <size=14>[1]</size>", () => table.Act((byte)PokerAct.Fold, 0), new Vector2(0.5f, 0f), new Vector2(-40f, 50f), new Vector2(130f, 60f), new Color(0.55f, 0.20f, 0.18f), 22);
            callB = CasinoUI.Button(playGroup, "Check", () => table.Act((byte)PokerAct.CheckCall, 0), new Vector2(0.5f, 0f), new Vector2(100f, 50f), new Vector2(150f, 60f), new Color(0.2f, 0.45f, 0.75f), 22);
            // The text inside the call button is kept so Update can switch it between Check and
            // Call each frame.
            callLabel = callB.GetComponentInChildren<Text>();
            minB = CasinoUI.Button(playGroup, "Min raise", () => Raise(0), new Vector2(0.5f, 0f), new Vector2(250f, 50f), new Vector2(140f, 60f), new Color(0.55f, 0.45f, 0.12f), 19);
            halfB = CasinoUI.Button(playGroup, "1/2 pot", () => Raise(1), new Vector2(0.5f, 0f), new Vector2(395f, 50f), new Vector2(140f, 60f), new Color(0.55f, 0.45f, 0.12f), 19);
            potB = CasinoUI.Button(playGroup, "Pot", () => Raise(2), new Vector2(0.5f, 0f), new Vector2(540f, 50f), new Vector2(140f, 60f), new Color(0.6f, 0.4f, 0.1f), 19);
            allB = CasinoUI.Button(playGroup, "All in", () => table.Act((byte)PokerAct.AllIn, 0), new Vector2(0.5f, 0f), new Vector2(685f, 50f), new Vector2(140f, 60f), new Color(0.70f, 0.15f, 0.20f), 20);
            CasinoUI.Button(playGroup, "Cash out", () => table.Leave(), new Vector2(0f, 0f), new Vector2(360f, 44f), new Vector2(150f, 52f), new Color(0.30f, 0.30f, 0.32f), 20);

            buyInGroup = UiFactory.NewRect("BuyIn", panel);
            UiFactory.Stretch(buyInGroup, 0f);
            CasinoUI.Label(buyInGroup, "Buy in (" + CasinoUI.Money(t.MinBuyIn) + "-" + CasinoUI.Money(t.MaxBuyIn) + "). Your chips go back to your wallet when you cash out.", 20, TextAnchor.MiddleLeft, Color.white,
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(24f, 120f), new Vector2(720f, 30f));
            // Four preset buy-ins; with a minimum of 100 and a maximum of 1000 they are 100, 200,
            // 550 and 1000.
            int[] buys = { t.MinBuyIn, t.MinBuyIn * 2, (t.MinBuyIn + t.MaxBuyIn) / 2, t.MaxBuyIn };
            for (int i = 0; i < buys.Length; i++)
            {
                // Copying into a loop-local gives each button's lambda its own amount rather than
                // a shared variable.
                int amt = buys[i];
                CasinoUI.Button(buyInGroup, CasinoUI.Money(amt), () => SitWith(amt),
                    new Vector2(0f, 0f), new Vector2(100f + i * 160f, 64f), new Vector2(150f, 60f), new Color(0.22f, 0.45f, 0.30f), 24);
            }
            CasinoUI.Button(buyInGroup, "Leave", () => table.Leave(), new Vector2(0f, 0f), new Vector2(740f, 64f), new Vector2(130f, 60f), new Color(0.30f, 0.30f, 0.32f), 22);
        }

        void SitWith(int amount)
        {
            // Below the amount in local cash, it shows a notice and an error sound and sends
            // nothing; otherwise it plays chips and passes the amount to BuyIn.
            if (CasinoBank.LocalMoney() < amount)
            {
                WeedGame.Player.HudNotice.Show("Not enough cash for that buy-in.");
                WeedGame.Audio.GameAudio.Play("error", 0.5f, 1f);
                return;
            }
            WeedGame.Audio.GameAudio.Play("chips", 0.6f, 1f);
            table.BuyIn(amount);
        }

        /// <summary>
        /// Computes a total bet level to raise to, not an increment: 0 is a minimum raise, 1 is
        /// half the pot and 2 is the full pot. The pot is measured as if this seat had called
        /// first. With CurrentBet 40, own bet 10, Pot 100 and MinRaise 20, owed is 30 and potAfter
        /// is 130. That gives 60 for min, 40+max(20,65)=105 for half and 40+130=170 for pot. Half
        /// pot uses integer division.
        /// </summary>
        void Raise(int size)
        {
            // Clicks with no table or no seat do nothing.
            if (table == null) return;
            int s = table.MySeat();
            if (s < 0) return;
            var me = table.seats[s];
            int owed = table.CurrentBet - me.bet;
            int potAfter = table.Pot + owed;
            int to = size == 0
                ? table.CurrentBet + table.MinRaise
                : table.CurrentBet + Mathf.Max(table.MinRaise, size == 1 ? potAfter / 2 : potAfter);
            table.Act((byte)PokerAct.Raise, to);
        }

        void Update()
        {
            // Nothing runs while the overlay is closed.
            if (root == null || table == null) return;
            int me = table.MySeat();
            bool seated = me >= 0;
            buyInGroup.gameObject.SetActive(!seated);
            playGroup.gameObject.SetActive(seated);

            // A placeholder seat lets the stack and bet reads below work when the player is not
            // seated.
            var mine = seated ? table.seats[me] : new PokerSeat();
            // It is only the player's turn during a betting round, so waiting, between-hand and
            // showdown phases disable every action.
            bool myTurn = seated && table.TurnSeat == me && table.Phase >= Preflop && table.Phase <= River;
            // Seconds left in the phase, measured against Mirror's network time and floored at
            // zero.
            float timer = Mathf.Max(0f, (float)(table.PhaseEnd - NetworkTime.time));

            money.text = "Cash: " + CasinoUI.Money(CasinoBank.LocalMoney()) + (seated ? "   Chips: " + CasinoUI.Money(mine.stack) : "");

            switch (table.Phase)
            {
                case Waiting:
                    status.text = seated ? "Waiting for players..." : "Pick a buy-in to sit down";
                    break;
                case BetweenHands:
                    status.text = "Next hand in a moment...";
                    break;
                case Showdown:
                    status.text = string.IsNullOrEmpty(table.LastResult) ? "Showdown" : table.LastResult;
                    break;
                default:
                    // Any phase value not matched above and not Preflop, Flop or Turn is labelled
                    // River.
                    string round = table.Phase == Preflop ? "Pre-flop" : table.Phase == Flop ? "Flop" : table.Phase == Turn ? "Turn" : "River";
                    // The bounds check covers a TurnSeat of -1 (nobody to act) and an index past
                    // the seat list.
                    string whose = table.TurnSeat >= 0 && table.TurnSeat < table.seats.Count ? table.seats[table.TurnSeat].name : "";
                    status.text = myTurn ? round + " - <color=#ffe680>your move</color> (" + timer.ToString("0") + "s)"
                                         : table.TurnSeat >= 0 ? round + " - " + whose + " to act" : round + "...";
                    break;
            }
            potText.text = table.Pot > 0 ? "Pot " + CasinoUI.Money(table.Pot) : "";

            // Stops at whichever is smaller, the six UI slots or the table's seat list.
            for (int i = 0; i < Seats && i < table.seats.Count; i++)
            {
                var s = table.seats[i];
                if (!s.used)
                {
                    seatTexts[i].text = "<color=#888888>empty seat</color>";
                    seatBgs[i].color = new Color(0f, 0f, 0f, 0.20f);
                    continue;
                }
                string tag = (i == table.Button ? " <color=#ffd966>(D)</color>" : "") + (s.bot ? " <size=13><color=#aaaaaa>regular</color></size>" : "");
                // Folded wins over all-in, which wins over the seat's last action text.
                string doing = s.folded ? "<color=#999999>folded</color>" : s.allIn ? "<color=#ff9a8a>ALL IN</color>" : s.action;
                var theirs = table.HoleFor(i);
                // Revealed hole cards are shown only for other seats; the player's own cards
                // appear large in the hole row instead.
                string shown = theirs != null && i != me ? "  " + Cards.Name(theirs[0]) + " " + Cards.Name(theirs[1]) : "";
                seatTexts[i].text = "<b>" + s.name + "</b>" + tag + "\n" + CasinoUI.Money(s.stack) + (s.bet > 0 ? "  bet " + CasinoUI.Money(s.bet) : "") + "\n<size=15>" + doing + shown + "</size>";
                // The acting seat is tinted gold even when it is the player's own; otherwise the
                // player's seat is tinted green.
                seatBgs[i].color = i == table.TurnSeat ? new Color(1f, 0.85f, 0.35f, 0.35f) : i == me ? new Color(0.3f, 0.7f, 0.4f, 0.3f) : new Color(0f, 0f, 0f, 0.3f);
            }

            var log = new StringBuilder();
            // Shows the last six log entries; with 10 entries it starts at index 4.
            for (int i = Mathf.Max(0, table.Log.Count - 6); i < table.Log.Count; i++) log.Append(table.Log[i]).Append('\n');
            logText.text = log.ToString();

            int toCall = seated ? table.CurrentBet - mine.bet : 0;
            // The call amount is capped at the stack, so a short stack sees what it can actually
            // put in.
            callLabel.text = toCall > 0 ? "Call " + CasinoUI.Money(Mathf.Min(toCall, mine.stack)) + " <size=14>[2]</size>" : "Check <size=14>[2]</size>";
            // Raising needs chips beyond the call, and folding is offered only when there is
            // something to call, since checking would be free.
            bool canRaise = myTurn && mine.stack > toCall;
            foldB.interactable = myTurn && toCall > 0;
            callB.interactable = myTurn;
            minB.interactable = halfB.interactable = potB.interactable = canRaise;
            allB.interactable = myTurn && mine.stack > 0;

            // Hotkeys work only while this table holds top UI focus and a keyboard is present; key
            // 1 follows the same owed-chips rule as the Fold button.
            if (myTurn && WeedGame.Player.UiFocus.IsTop(table) && Keyboard.current != null)
            {
                if (Keyboard.current.digit1Key.wasPressedThisFrame && toCall > 0) table.Act((byte)PokerAct.Fold, 0);
                else if (Keyboard.current.digit2Key.wasPressedThisFrame) table.Act((byte)PokerAct.CheckCall, 0);
            }

            // Cards. Rebuild only when the cards change so the deal animation isn't killed every frame.
            var sig = new StringBuilder();
            // The signature lists the board cards, then a bar and the two hole cards, so any new
            // card or a change in seating triggers a redraw.
            foreach (var c in table.board) sig.Append(c).Append(',');
            var hole = seated ? table.HoleFor(me) : null;
            if (hole != null) sig.Append('|').Append(hole[0]).Append(',').Append(hole[1]);
            if (sig.ToString() != cardSig)
            {
                cardSig = sig.ToString();
                CasinoUI.Clear(boardRow);
                // Five board slots are always drawn; slots not yet dealt get the final argument
                // set and are faded to 15% alpha.
                for (int i = 0; i < 5; i++)
                {
                    byte c = i < table.board.Count ? table.board[i] : Cards.None;
                    var rt = CasinoUI.Card(boardRow, c, new Vector2(0f, 0.5f), new Vector2(46f + i * 92f, 0f), 124f, i >= table.board.Count);
                    if (i >= table.board.Count) rt.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.15f);
                    // Each card gets its own wobble value, 20 to 24 on the board and 30 to 31 in
                    // the hand.
                    CasinoUI.Wobble(rt, i + 20f);
                }
                CasinoUI.Clear(holeRow);
                if (hole != null)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        var rt = CasinoUI.Card(holeRow, hole[i], new Vector2(0f, 0.5f), new Vector2(58f + i * 110f, 0f), 160f, false);
                        // The two hole cards are tilted 5 degrees in opposite directions to fan
                        // them.
                        rt.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? 5f : -5f);
                        CasinoUI.Wobble(rt, i + 30f);
                    }
                    var all = new System.Collections.Generic.List<byte>(hole);
                    all.AddRange(table.board);
                    // From the flop on, with five or more cards, it names the best hand's
                    // category; before that it can only report a pocket pair.
                    handName.text = all.Count >= 5 ? Cards.HandNames[Cards.Category(Cards.BestHand(all))] : (Cards.Rank(hole[0]) == Cards.Rank(hole[1]) ? "Pocket pair" : "");
                }
                else handName.text = "";
            }
        }

        /// <summary>
        /// Signature of the cards last drawn; any difference in Update forces a full redraw of both
        /// card rows.
        /// </summary>
        string cardSig = string.Empty;
    }
}
