/*
 * Shows one on-screen panel for a blackjack table, builds its widgets once per Open, then
 * refreshes them every frame from the table's state. Open makes or reuses a single component and
 * rebuilds the panel for the given table; Close removes it only if that same table is still shown.
 * Chip and action buttons forward to the table's Bet, Hit, Stand, Double and Leave. Update reads
 * phase, turn, seats and dealer cards, gates controls, handles number keys, and redraws the card
 * rows only when a signature of card values changes.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using WeedGame.Audio;
using WeedGame.Player;
using WeedGame.UI;

namespace WeedGame.Casino
{
    /// <summary>Panel view for a shared blackjack table (driven by <see cref="BlackjackTable"/>).</summary>
    public class BlackjackUI : MonoBehaviour
    {
        /// <summary>
        /// Only one instance exists, so opening a second table replaces the first panel instead of
        /// stacking another.
        /// </summary>
        static BlackjackUI instance;
        /// <summary>
        /// Null after Close, which makes Update return early and turns the button lambdas (table?.)
        /// into no-ops.
        /// </summary>
        BlackjackTable table;

        GameObject root;
        RectTransform dealerRow, handRow, chipRow, actionRow;
        Text status, dealerTotal, handTotal, money, others;
        /// <summary>
        /// Card signature last drawn. Build resets it to empty so the next Update always draws the
        /// card rows.
        /// </summary>
        string builtSig = string.Empty;

        public static void Open(BlackjackTable t)
        {
            // The component is created on the first Open and kept. Later opens reuse it and only
            // rebuild the panel.
            if (instance == null) instance = new GameObject("BlackjackUI").AddComponent<BlackjackUI>();
            instance.Build(t);
        }

        public static void Close(BlackjackTable t)
        {
            // The table match keeps a Close from a different table from tearing down the panel
            // that is currently shown.
            if (instance != null && instance.table == t && instance.root != null)
            {
                Destroy(instance.root);
                // The component object stays alive. Clearing root and table idles Update until the
                // next Open.
                instance.root = null;
                instance.table = null;
            }
        }

        void Build(BlackjackTable t)
        {
            // Destroys the previous panel first, so reopening never duplicates widgets.
            if (root != null) Destroy(root);
            table = t;
            builtSig = string.Empty;

            // root receives the outer object that Close and rebuilds destroy. The returned panel
            // is the parent that every widget below attaches to.
            var panel = CasinoUI.BottomPanel("BlackjackPanel", new Vector2(1500, 360), t.Vip, out root);

            CasinoUI.Label(panel, t.Vip ? "VIP BLACKJACK" : "BLACKJACK", 30, TextAnchor.MiddleLeft, CasinoUI.Gold,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -8), new Vector2(400, 40));
            status = CasinoUI.Label(panel, "", 24, TextAnchor.MiddleCenter, Color.white,
                new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -8), new Vector2(760, 40));
            money = CasinoUI.Label(panel, "", 22, TextAnchor.MiddleRight, CasinoUI.Soft,
                new Vector2(1, 1), new Vector2(1, 1), new Vector2(-24, -8), new Vector2(400, 40));

            CasinoUI.Label(panel, "Dealer", 20, TextAnchor.MiddleLeft, CasinoUI.Soft,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -58), new Vector2(200, 26));
            dealerTotal = CasinoUI.Label(panel, "", 22, TextAnchor.MiddleLeft, Color.white,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(110, -58), new Vector2(300, 26));
            dealerRow = UiFactory.NewRect("DealerRow", panel);
            UiFactory.Place(dealerRow, new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -88), new Vector2(600, 110));

            CasinoUI.Label(panel, "You", 20, TextAnchor.MiddleLeft, CasinoUI.Soft,
                new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 140), new Vector2(200, 26));
            handTotal = CasinoUI.Label(panel, "", 22, TextAnchor.MiddleLeft, Color.white,
                new Vector2(0, 0), new Vector2(0, 0), new Vector2(90, 140), new Vector2(420, 26));
            handRow = UiFactory.NewRect("HandRow", panel);
            UiFactory.Place(handRow, new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 20), new Vector2(600, 115));

            others = CasinoUI.Label(panel, "", 18, TextAnchor.UpperLeft, CasinoUI.Soft,
                new Vector2(0.5f, 1), new Vector2(0, 1), new Vector2(-70, -58), new Vector2(360, 150));

            chipRow = UiFactory.NewRect("Chips", panel);
            UiFactory.Place(chipRow, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-24, 110), new Vector2(560, 90));
            actionRow = UiFactory.NewRect("Actions", panel);
            UiFactory.Place(actionRow, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-24, 20), new Vector2(560, 80));

            int[] values = t.ChipValues;
            for (int i = 0; i < values.Length; i++)
            {
                // Copying into a per-iteration local lets each chip's lambda bet its own value.
                // Chips sit 86 units apart from x=45, so the third (i=2) is at 217.
                int v = values[i];
                CasinoUI.Chip(chipRow, v, () => PlaceBet(v), new Vector2(0, 0.5f), new Vector2(45 + i * 86, 0), 70);
            }

            // Update finds these buttons by their label text prefix. The bracketed digits match
            // the keys it handles.
            CasinoUI.Button(actionRow, "Hit <size=15>[1]</size>", () => table?.Hit(), new Vector2(0, 0.5f), new Vector2(70, 0),
                new Vector2(130, 64), new Color(0.20f, 0.45f, 0.75f), 24);
            CasinoUI.Button(actionRow, "Stand <size=15>[2]</size>", () => table?.Stand(), new Vector2(0, 0.5f), new Vector2(210, 0),
                new Vector2(130, 64), new Color(0.70f, 0.30f, 0.20f), 24);
            CasinoUI.Button(actionRow, "Double <size=15>[3]</size>", () => table?.Double(), new Vector2(0, 0.5f), new Vector2(350, 0),
                new Vector2(130, 64), new Color(0.60f, 0.50f, 0.15f), 24);
            CasinoUI.Button(actionRow, "Leave", () => table?.Leave(), new Vector2(0, 0.5f), new Vector2(490, 0),
                new Vector2(120, 64), new Color(0.30f, 0.30f, 0.32f), 22);
        }

        void PlaceBet(int v)
        {
            if (table == null) return;
            // Compares local cash against the chip value only. On a shortfall it shows a notice
            // and plays the error sound, and no bet reaches the table.
            if (CasinoBank.LocalMoney() < v)
            {
                HudNotice.Show("Not enough cash for that chip.");
                GameAudio.Play("error", 0.5f);
                return;
            }
            GameAudio.Play("chip", 0.6f);
            table.Bet(v);
        }

        void Update()
        {
            if (root == null || table == null) return;
            int my = table.MySeat();
            // When the player is not seated (my = -1) or the index is out of range, me is the
            // default value, so the displayed bet and cards come from it.
            BjSeat me = (my >= 0 && my < table.seats.Count) ? table.seats[my] : default;
            // The my >= 0 test matters because an unseated player's -1 could otherwise equal a
            // Turn of -1.
            bool myTurn = table.Phase == BlackjackTable.Play && table.Turn == my && my >= 0;

            // Seconds left in the phase, clamped at zero. The {t:0} format rounds, so 4.6 shows as
            // "5".
            float t = Mathf.Max(0f, (float)(table.PhaseEnd - NetworkTime.time));
            money.text = "Cash: " + CasinoUI.Money(CasinoBank.LocalMoney()) + "   Bet: " + CasinoUI.Money(me.bet);

            switch (table.Phase)
            {
                case BlackjackTable.Betting: status.text = "Place your bet (" + CasinoUI.Money(table.MinBet) + "-" + CasinoUI.Money(table.MaxBet) + ")"; break;
                case BlackjackTable.Starting: status.text = $"Bets close in {t:0}s"; break;
                case BlackjackTable.Dealing: status.text = "Dealing..."; break;
                case BlackjackTable.Play: status.text = myTurn ? $"<color=#ffe680>Your move</color> ({t:0}s)" : Name(table.Turn) + " is playing..."; break;
                case BlackjackTable.DealerTurn: status.text = "Dealer draws..."; break;
                // Any phase not listed above shows the local seat's result text.
                default: status.text = ResultText(me); break;
            }

            // Chips are hidden outside Betting and Starting, or once the player's bet has reached
            // MaxBet.
            bool canBet = (table.Phase == BlackjackTable.Betting || table.Phase == BlackjackTable.Starting) && me.bet < table.MaxBet;
            chipRow.gameObject.SetActive(canBet);
            // Passing true also includes inactive buttons. Leave is never gated. Hit and Stand
            // need the player's turn. Double also needs exactly two cards and cash at least equal
            // to the bet, so a 50 bet needs 50 cash.
            foreach (var b in actionRow.GetComponentsInChildren<Button>(true))
            {
                string n = b.GetComponentInChildren<Text>().text;
                if (n.StartsWith("Leave")) continue;
                b.interactable = myTurn && (!n.StartsWith("Double") || (me.cards != null && me.cards.Length == 2 && CasinoBank.LocalMoney() >= me.bet));
            }

            // Keys work only while this table has top focus and it is the player's turn. The
            // else-if chain allows at most one action per frame. Key 3 requires two cards.
            if (UiFocus.IsTop(table) && myTurn && UnityEngine.InputSystem.Keyboard.current != null)
            {
                if (UnityEngine.InputSystem.Keyboard.current.digit1Key.wasPressedThisFrame) table.Hit();
                else if (UnityEngine.InputSystem.Keyboard.current.digit2Key.wasPressedThisFrame) table.Stand();
                else if (UnityEngine.InputSystem.Keyboard.current.digit3Key.wasPressedThisFrame && me.cards != null && me.cards.Length == 2) table.Double();
            }

            // Other seats' status.
            var sb = new System.Text.StringBuilder();
            // Lists every other seat whose netId is nonzero, with its bet (or "-"), its total when
            // above zero, and its short result.
            for (int i = 0; i < table.seats.Count; i++)
            {
                if (i == my) continue;
                var o = table.seats[i];
                if (o.netId == 0) continue;
                int tot = (o.cards != null && o.cards.Length > 0) ? Cards.BlackjackTotal(o.cards, out bool _) : 0;
                sb.Append(o.name).Append(": ").Append(o.bet > 0 ? CasinoUI.Money(o.bet) : "-").Append(tot > 0 ? "  (" + tot + ")" : "").Append("  ").Append(ResultShort(o)).Append('\n');
            }
            others.text = sb.Length > 0 ? sb.ToString() : "<i>Nobody else at the table.</i>";

            // Rebuild the card rows only when something changed.
            var sig = new System.Text.StringBuilder();
            // The signature is the dealer card bytes, then '|', then the player's card bytes. For
            // example, dealer 10 plus hidden, with own cards 0 and 12, gives "10,255,|0,12,".
            // Revealing a card or drawing one changes it and triggers a redraw.
            foreach (var c in table.dealer) sig.Append(c).Append(',');
            sig.Append('|');
            if (me.cards != null) foreach (var c in me.cards) sig.Append(c).Append(',');
            if (sig.ToString() != builtSig)
            {
                builtSig = sig.ToString();
                CasinoUI.Clear(dealerRow);
                CasinoUI.Clear(handRow);

                // Cards are spaced 62 units apart from x=42. The dealer row uses height 104 and
                // the player's row 110.
                for (int i = 0; i < table.dealer.Count; i++)
                    CasinoUI.Wobble(CasinoUI.Card(dealerRow, table.dealer[i], new Vector2(0, 0.5f), new Vector2(42 + i * 62, 0), 104), i + 3);
                if (me.cards != null)
                    for (int i = 0; i < me.cards.Length; i++)
                        CasinoUI.Wobble(CasinoUI.Card(handRow, me.cards[i], new Vector2(0, 0.5f), new Vector2(42 + i * 62, 0), 110), i + 11);

                var shown = new System.Collections.Generic.List<byte>();
                // The dealer total counts only face-up cards and appends " showing" while any card
                // is still hidden (Cards.None). A king plus a hidden card reads "10 showing".
                foreach (var c in table.dealer) if (c != Cards.None) shown.Add(c);
                dealerTotal.text = shown.Count > 0 ? (Cards.BlackjackTotal(shown, out bool _) + (table.dealer.Contains(Cards.None) ? " showing" : "")) : "";

                if (me.cards != null && me.cards.Length > 0)
                {
                    // A two-card 21 shows Blackjack!, and above 21 shows bust. Otherwise "soft" is
                    // prefixed while an ace still counts as 11: ace plus six gives "soft 17".
                    int total = Cards.BlackjackTotal(me.cards, out bool soft);
                    handTotal.text = Cards.IsNatural(me.cards) ? "<color=#ffd966>Blackjack!</color>"
                        : total > 21 ? $"{total} - bust" : (soft ? "soft " : "") + total;
                }
                else handTotal.text = me.bet > 0 ? "Waiting for the deal" : "";
            }
        }

        /// <summary>
        /// Any seat index outside the list, such as -1, is shown as "Someone".
        /// </summary>
        string Name(int seat) => (table != null && seat >= 0 && seat < table.seats.Count) ? table.seats[seat].name : "Someone";

        static string ResultText(BjSeat me)
        {
            switch (me.result)
            {
                case BjSeat.Blackjack: return "<color=#ffd966>BLACKJACK! +" + CasinoUI.Money(me.payout) + "</color>";
                case BjSeat.Win: return "<color=#9cf09a>You win " + CasinoUI.Money(me.payout) + "!</color>";
                case BjSeat.Push: return "Push - bet returned.";
                // The losing message depends on whether LocalStoned is above 0.4.
                case BjSeat.Lose: return CasinoBank.LocalStoned() > 0.4f ? "Lost it. The cards were so shiny though." : "Dealer wins this one.";
                default: return "Next hand soon...";
            }
        }

        static string ResultShort(BjSeat o)
        {
            switch (o.result)
            {
                case BjSeat.Blackjack: return "<color=#ffd966>BJ!</color>";
                case BjSeat.Win: return "<color=#9cf09a>won</color>";
                case BjSeat.Push: return "push";
                case BjSeat.Lose: return "<color=#ff9a8a>lost</color>";
                // With no result yet, a seat whose state is Busted is marked bust; otherwise
                // nothing is shown.
                default: return o.state == BlackjackTable.Busted ? "<color=#ff9a8a>bust</color>" : string.Empty;
            }
        }
    }
}
