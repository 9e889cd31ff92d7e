/*
 * Builds and drives a client-side roulette betting panel for one RouletteTable at a time. Open
 * creates one shared RouletteUI object on first use and rebuilds the panel for the given table.
 * Close tears the panel down only if that same table is still the one shown. Build lays out number
 * and outside-bet buttons, each remembered in spots with its bet kind and number, plus a chip
 * strip whose selection is kept in chip. A click on the board goes through Bet, which checks phase
 * and local cash before calling the table's PlaceBet, while Update refreshes every text, highlight
 * and stake label from the table's state each frame.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UI;

namespace WeedGame.Casino
{
    /// <summary>Table UI: pick a chip and click the board to bet. Fast, chunky, obvious.</summary>
    public class RouletteUI : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by Open and reused by every later Open.
        /// </summary>
        private static RouletteUI instance;
        /// <summary>
        /// Null after Close, which makes Update and Bet return early.
        /// </summary>
        private RouletteTable table;
        /// <summary>
        /// Top object of the built panel; Build and Close destroy it.
        /// </summary>
        private GameObject root;
        private Text status, money, historyText, resultText;
        private Button[] chipButtons;
        /// <summary>
        /// Index into the current table's ChipValues; it survives rebuilds and is clamped in Build.
        /// </summary>
        private int chip;
        /// <summary>
        /// Each entry keeps the plain label so Update can add or drop the stake line without losing
        /// the original text.
        /// </summary>
        private readonly System.Collections.Generic.List<(Button b, byte kind, byte num, string label)> spots = new System.Collections.Generic.List<(Button, byte, byte, string)>();

        public static void Open(RouletteTable t)
        {
            if (instance == null) instance = new GameObject("RouletteUI").AddComponent<RouletteUI>();
            instance.Build(t);
        }

        public static void Close(RouletteTable t)
        {
            // Matching on t means a Close from some other table leaves the panel of the table now
            // open in place.
            if (instance != null && instance.table == t && instance.root != null)
			{
				Destroy(instance.root);
				// Clearing both fields stops Update touching the destroyed texts.
				instance.root = null; instance.table = null;
			}
        }

        private void Build(RouletteTable t)
        {
            // Reopening replaces the old panel, and spots is cleared so buttons from it are not
            // redrawn.
            if (root != null) Destroy(root);
            table = t;
            spots.Clear();
            RectTransform panel = CasinoUI.BottomPanel("RoulettePanel", new Vector2(1560, 430), t.Vip, out root);

            CasinoUI.Label(panel, t.Vip ? "VIP ROULETTE" : "ROULETTE", 30, TextAnchor.MiddleLeft, CasinoUI.Gold,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -8), new Vector2(360, 40));
            status = CasinoUI.Label(panel, "", 24, TextAnchor.MiddleCenter, Color.white, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -8), new Vector2(760, 40));
            money = CasinoUI.Label(panel, "", 22, TextAnchor.MiddleRight, CasinoUI.Soft, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-24, -8), new Vector2(420, 40));

            // the grid
            RectTransform board = WeedGame.UI.UiFactory.NewRect("Board", panel);
            WeedGame.UI.UiFactory.Place(board, new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -56), new Vector2(1060, 260));

            // zero
            Spot(board, RouletteTable.Straight, 0, "0", new Vector2(0, 0), new Vector2(60, 174));
            // numbers 3 columns x 12
            for (int n = 1; n <= 36; n++)
            {
                // Example: n=1 gives col 0 and row 2, so y 116, the bottom row; n=3 gives col 0
                // and row 0, the top; n=36 gives col 11, x = 64 + 770 = 834.
                int col = (n - 1) / 3;       // 0..11 left to right
                int row = 2 - ((n - 1) % 3); // 2,1,0
                Spot(board, RouletteTable.Straight, (byte)n, n.ToString(), new Vector2(64 + col * 70, row * 58), new Vector2(66, 54));
            }
            // column bets on the right (row 2 = top row = 3,6,...36)
            for (int row = 0; row < 3; row++)
                Spot(board, RouletteTable.Column, (byte)row, "2:1", new Vector2(904, (2 - row) * 58), new Vector2(66, 54));

            // thirds, evens, red/black, low/high
            for (int i = 0; i < 3; i++) Spot(board, RouletteTable.Dozen, (byte)i, RouletteTable.BetName(RouletteTable.Dozen, (byte)i), new Vector2(64 + i * 4 * 70, 174), new Vector2(276, 36));
            byte[] outsides = { RouletteTable.Low, RouletteTable.Even, RouletteTable.Red, RouletteTable.Black, RouletteTable.Odd, RouletteTable.High };
            // Six outside spots, each two columns wide (step 140, width 136), left to right Low,
            // Even, Red, Black, Odd, High.
            for (int i = 0; i < outsides.Length; i++)
                Spot(board, outsides[i], 0, RouletteTable.BetName(outsides[i], 0), new Vector2(64 + i * 2 * 70, 214), new Vector2(136, 36));

            // chip strip
            int[] values = t.ChipValues;
            chipButtons = new Button[values.Length];
            for (int c = 0; c < values.Length; c++)
            {
                // Copying the loop variable gives each lambda its own index instead of the final
                // value of c.
                int idx = c;
                chipButtons[c] = CasinoUI.Chip(panel, values[c], () => { chip = idx; }, new Vector2(1, 1), new Vector2(-400 + c * 80, -110), 66);
            }
            // Keeps an index carried over from an earlier table inside this table's chip list.
            chip = Mathf.Clamp(chip, 0, values.Length - 1);
            CasinoUI.Label(panel, "Chip: click one, then click the board", 18, TextAnchor.MiddleLeft, CasinoUI.Soft, new Vector2(1, 1), new Vector2(0, 1), new Vector2(-440, -60), new Vector2(420, 26));

            resultText = CasinoUI.Label(panel, "", 44, TextAnchor.MiddleCenter, Color.white, new Vector2(1, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-230, -20), new Vector2(420, 70));
            historyText = CasinoUI.Label(panel, "", 20, TextAnchor.MiddleCenter, CasinoUI.Soft, new Vector2(1, 0), new Vector2(0.5f, 0), new Vector2(-230, 100), new Vector2(420, 30));

            CasinoUI.Button(panel, "Leave  <size=16>[Esc]</size>", () => table?.Leave(), new Vector2(1, 0), new Vector2(-230, 50), new Vector2(200, 56), new Color(0.3f, 0.3f, 0.32f), 22);
            CasinoUI.Wobble(board, 5f);
        }

        private void Spot(RectTransform board, byte kind, byte number, string label, Vector2 pos, Vector2 size)
        {
            // Red and Black spots borrow the colours of numbers 1 and 2, and other outside bets
            // get felt green.
            Color baseCol = kind == RouletteTable.Straight ? RouletteTable.NumberColor(number) : (kind == RouletteTable.Red ? RouletteTable.NumberColor(1) : (kind == RouletteTable.Black ? RouletteTable.NumberColor(2) : new Color(0.1f, 0.34f, 0.2f)));
            Button b = WeedGame.UI.UiFactory.MakeButton(board, label, () => Bet(kind, number), size);
            b.GetComponent<Image>().color = baseCol;
            Text t = b.GetComponentInChildren<Text>();
            t.fontSize = kind == RouletteTable.Straight ? 22 : 18;
            t.supportRichText = true;
            RectTransform rt = (RectTransform)b.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            // pos.y is measured down from the board's top-left corner, so it is negated.
            rt.anchoredPosition = new Vector2(pos.x, -pos.y);
            rt.sizeDelta = size;
            spots.Add((b, kind, number, label));
        }

        private void Bet(byte kind, byte number)
        {
            if (table == null) return;
            // The bet uses whichever chip is selected at the moment of the click.
            int value = table.ChipValues[chip];
            // Only the Waiting and Betting phases accept chips.
            if (table.Phase != RouletteTable.Waiting && table.Phase != RouletteTable.Betting)
            {
                WeedGame.Audio.GameAudio.Play("error", 0.4f, 1.0f);
                return;
            }
            // The cash check compares against this one chip's value only.
            if (CasinoBank.LocalMoney() < value)
            {
                Player.HudNotice.Show("Not enough cash for that chip.");
                WeedGame.Audio.GameAudio.Play("error", 0.5f, 1.0f);
                return;
            }
            WeedGame.Audio.GameAudio.Play("chip", 0.6f, 1.0f);
            table.PlaceBet(kind, number, value);
        }

        private void Update()
        {
            if (root == null || table == null) return;

            // Seconds left in the phase, never below zero.
            float left = Mathf.Max(0f, (float)(table.PhaseEnd - NetworkTime.time));
            int onTable = table.MyStake();
            money.text = "Cash: " + CasinoUI.Money(CasinoBank.LocalMoney()) + "   On the table: " + CasinoUI.Money(onTable);
            switch (table.Phase)
            {
                case RouletteTable.Waiting:
                    status.text = "Place your bets - the first chip starts the clock";
                    break;
                case RouletteTable.Betting:
                    // Example: 3.4 s left shows "3s"; at 3 s or less the text switches to "No more
                    // bets!".
                    status.text = left > 3 ? string.Format("Place your bets... {0:0}s", left) : "<color=#ffe680>No more bets!</color>";
                    break;
                case RouletteTable.Spinning:
                    status.text = CasinoBank.LocalStoned() > 0.5f ? "Round and round and round..." : "The wheel is spinning...";
                    break;
                default:
                    // Showing and any other phase fall through to the round summary.
                    status.text = WinLine();
                    break;
            }

            // The result number appears only while the phase is Showing.
            bool revealed = table.Phase == RouletteTable.Showing;
            resultText.text = revealed
                ? string.Format("<color=#{0}>{1}</color>", ColorUtility.ToHtmlStringRGB(Lighten(RouletteTable.NumberColor(table.Result))), table.Result)
                : "";

            var hist = new System.Text.StringBuilder("Last: ");
            // At most the first ten history entries, in stored order.
            for (int i = 0; i < table.history.Count && i < 10; i++)
            {
                int n = table.history[i];
                hist.Append(string.Format("<color=#{0}>{1}</color> ", ColorUtility.ToHtmlStringRGB(Lighten(RouletteTable.NumberColor(n))), n));
            }
            historyText.text = hist.ToString();

            for (int c = 0; c < chipButtons.Length; c++) CasinoUI.MarkChip(chipButtons[c], c == chip);

            foreach (var s in spots)
            {
                int total = table.MyTotal(s.kind, s.num);
                Text t = s.b.GetComponentInChildren<Text>();
                string desired = total > 0
                    ? s.label + "\n<size=14><color=#ffd966>" + CasinoUI.Money(total) + "</color></size>"
                    : s.label;
                // Assigning only on change avoids re-setting the Text every frame.
                if (t.text != desired) t.text = desired;
                bool win = revealed && RouletteTable.Wins(s.kind, s.num, table.Result);
                // Winning spots pulse between scale 1.02 and 1.10, and all others are reset to 1.
                s.b.transform.localScale = win ? Vector3.one * (1.06f + Mathf.Sin(Time.time * 8f) * 0.04f) : Vector3.one;
            }
        }

        private string WinLine()
        {
            uint me = CasinoBank.LocalNetId();
            // back is the total payout of this player's winning bets, and mine is their total
            // stake.
            int back = 0, mine = 0;
            foreach (var b in table.bets)
                if (b.netId == me)
                {
                    mine += b.amount;
                    if (RouletteTable.Wins(b.kind, b.number, table.Result)) back += RouletteTable.Payout(b.kind, b.amount);
                }
            // With no stake of their own, the player just sees the number and its colour name,
            // with 0 called green.
            if (mine == 0) return table.Result + " " + (table.Result == 0 ? "green" : (RouletteTable.IsRed(table.Result) ? "red" : "black"));
            // Having bets but no payout, including payouts that sum to zero, reads as a loss.
            if (back <= 0) return table.Result + ". Not this time.";
            return "<color=#9cf09a>" + table.Result + "! You win " + CasinoUI.Money(back) + "</color>";
        }

        /// <summary>
        /// Near-black colours (max channel below 0.2) become light grey, and others move 25% toward
        /// white so they stay readable as coloured text.
        /// </summary>
        private static Color Lighten(Color c) { return c.maxColorComponent < 0.2f ? new Color(0.85f, 0.85f, 0.85f) : Color.Lerp(c, Color.white, 0.25f); }
    }
}
