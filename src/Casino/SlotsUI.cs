/*
 * Shows one slot panel at a time for the local player: Open creates a lazily made singleton object
 * and rebuilds its panel for the given machine, and each bet chip calls Spin, which checks cash
 * before asking the machine to spin. Update keeps the cash and jackpot line fresh and swaps the
 * status to a turning message whenever the machine's SpinCount moves past shownSpin. ShowResult
 * then writes the outcome and catches shownSpin up, so the message stays until the next spin.
 * Close tears down only the panel of the machine it is given.
 */
using UnityEngine;
using UnityEngine.UI;
using WeedGame.Audio;
using WeedGame.Player;

namespace WeedGame.Casino
{
    /// <summary>Slot panel: one chip per bet size pulls the lever; the last result shows on top.</summary>
    public class SlotsUI : MonoBehaviour
    {
        /// <summary>
        /// Created once by Open and kept across panels; Close destroys only root, so the same
        /// component serves the next machine.
        /// </summary>
        static SlotsUI instance;
        SlotMachine machine;
        GameObject root;
        Text status, money;
        /// <summary>
        /// The SpinCount whose outcome (or opening prompt) is on screen; a mismatch means a spin is
        /// in flight.
        /// </summary>
        int shownSpin;

        public static void Open(SlotMachine m)
        {
            if (instance == null) instance = new GameObject("SlotsUI").AddComponent<SlotsUI>();
            instance.Build(m);
        }

        public static void Close(SlotMachine m)
        {
            // A Close from some other machine, or for a panel already gone, leaves the current
            // panel alone.
            if (instance != null && instance.machine == m && instance.root != null)
            {
                Destroy(instance.root);
                instance.root = null;
                instance.machine = null;
            }
        }

        /// <summary>Called once the reels of the local player's spin have landed.</summary>
        public static void ShowResult(SlotMachine m, int win, int bet, bool jackpot)
        {
            if (instance == null || instance.machine != m || instance.root == null) return;
            // Catching up here stops Update from putting the turning message back over the result.
            instance.shownSpin = m.SpinCount;
            instance.status.text = jackpot ? "<color=#ffd966>JACKPOT! +" + CasinoUI.Money(win) + "</color>"
                : win > 0 ? "<color=#9cf09a>You win " + CasinoUI.Money(win) + " on " + CasinoUI.Money(bet) + "!</color>"
                : "No luck on " + CasinoUI.Money(bet) + ". Last win: " + CasinoUI.Money(m.LastWin);
        }

        void Build(SlotMachine m)
        {
            if (root != null) Destroy(root);
            machine = m;
            // Starting from the machine's current count keeps a spin taken before opening from
            // showing as in flight.
            shownSpin = m.SpinCount;
            var panel = CasinoUI.BottomPanel("SlotsPanel", new Vector2(1100, 230), m.Vip, out root);

            CasinoUI.Label(panel, m.Vip ? "HIGH ROLLER SLOTS" : "LUCKY TIDE SLOTS", 30, TextAnchor.MiddleLeft, CasinoUI.Gold,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -8), new Vector2(360, 40));
            status = CasinoUI.Label(panel, "Pick a bet to spin - 3 x TIDE wins the jackpot", 24, TextAnchor.MiddleCenter, Color.white,
                new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -52), new Vector2(760, 40));
            money = CasinoUI.Label(panel, "", 22, TextAnchor.MiddleRight, CasinoUI.Soft,
                new Vector2(1, 1), new Vector2(1, 1), new Vector2(-24, -8), new Vector2(360, 40));

            int[] bets = m.Bets;
            for (int i = 0; i < bets.Length; i++)
            {
                // A per-iteration copy, since a lambda capturing i would see bets.Length once the
                // loop ends.
                int idx = i;
                // Chips are spread 90 apart around an x of -120: with four bets, i = 0 gives (0 -
                // 1.5) * 90 - 120 = -255 and i = 3 gives 15.
                CasinoUI.Chip(panel, bets[i], () => Spin(idx), new Vector2(0.5f, 0), new Vector2((i - (bets.Length - 1) / 2f) * 90f - 120f, 60f), 74);
            }
            CasinoUI.Button(panel, "Leave  <size=16>[Esc]</size>", () => machine?.Leave(), new Vector2(1, 0), new Vector2(-130, 50),
                new Vector2(200, 56), new Color(0.3f, 0.3f, 0.32f), 22);
        }

        void Spin(int index)
        {
            // Presses while the reels still turn are dropped rather than queued.
            if (machine == null || machine.Spinning) return;
            if (CasinoBank.LocalMoney() < machine.Bets[index])
            {
                HudNotice.Show("Not enough cash for that bet.");
                GameAudio.Play("error", 0.5f);
                return;
            }
            machine.RequestSpin(index);
        }

        void Update()
        {
            if (root == null || machine == null) return;
            money.text = "Cash: " + CasinoUI.Money(CasinoBank.LocalMoney()) + "   Jackpot: "
                + (CasinoDirector.Instance != null ? CasinoUI.Money(CasinoDirector.Instance.Jackpot(machine.Vip)) : "-");
            // A spin the server took bumps SpinCount; its result replaces this line once the reels land.
            if (machine.SpinCount != shownSpin) status.text = "The reels are turning...";
        }
    }
}
