using UnityEngine;
using UnityEngine.UI;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Player;

namespace WeedGame.UI
{
    /// <summary>
    /// The starter path. A small on-screen card that always says what to do NEXT, derived from your
    /// real progress: job -> weed -> joint -> first pull -> pass it on. Gone for good once you've
    /// properly started.
    /// </summary>
    public class GoalHud : MonoBehaviour
    {
        private UnityEngine.UI.Text label;
        private RectTransform card;
        private float nextCheck;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<GoalHud>() != null) return;
            DontDestroyOnLoad(new GameObject("GoalHud").AddComponent<GoalHud>().gameObject);
        }

        private void Update()
        {
            // Polled every 0.4 s of unscaled time, so it still updates while timeScale is 0.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.4f;
            // No local player or any open menu gives blank text, which hides the card.
            string txt = PlayerInteractor.Local == null || UiFocus.IsOpen ? string.Empty : Current();
            // UI is only touched when the text changes; lastText starts empty, so no card is built
            // until there is a first step to show.
            if (txt == lastText) return;
            lastText = txt;
            if (string.IsNullOrEmpty(txt))
            {
                // The card may not have been built yet.
                if (card != null) card.gameObject.SetActive(false);
                return;
            }
            EnsureCard();
            card.gameObject.SetActive(true);
            // The text is set before preferredHeight is read. Examples: a 40 px wrap gives 62,
            // floored to 80; a 90 px wrap gives 112.
            label.text = txt;
            // Self-sizing card: grows with the wrapped text, with a floor so a one-line step still reads as a card
            // rather than a strip.
            card.sizeDelta = new Vector2(440, Mathf.Max(80f, label.preferredHeight + 22f));
        }

        // The next-step line. Returns blank once you're properly playing (a pull or a bong hit) - the
        // card clears itself so it never nags veterans.
        private static string Current()
        {
            var st = PlayerInteractor.Local.GetComponent<PlayerStats>();
            var inv = PlayerInteractor.Local.GetComponent<PlayerInventory>();
            var wal = PlayerInteractor.Local.GetComponent<PlayerEconomy>();
            // Nothing is shown until the stats hold at least one count.
            if (st == null || inv == null || wal == null || st.counts.Count == 0) return string.Empty;

            // Either a finished job or 20 or more lifetime earnings counts as earned.
            bool earned = st.Get(StatKey.JobsDone) > 0 || wal.LifetimeEarned >= 20;   // a job, or a little pocket money
            bool haveBag = inv.GetTotalGrams() > 0.05f || inv.JointCount > 0 || st.Get(StatKey.Puffs) > 0 || st.Get(StatKey.JointsRolled) > 0;   // you've got weed, in a bag, loose or already rolled
            bool needJoint = st.Get(StatKey.JointsRolled) <= 0 && st.Get(StatKey.Puffs) <= 0;
            // Any puff or bong hit ends the starter path for good, whatever the other flags say.
            if (st.Get(StatKey.Puffs) > 0 || st.Get(StatKey.BongHits) > 0) return string.Empty;      // a pull or a bong rip already - they're playing

            string todo;
            // The first unmet step wins, in job, weed, joint, smoke order.
            if (!earned) todo = "Earn some cash: walk into a job spot (the glowing markers around town) and work with [E].";
            else if (!haveBag) todo = "Get some weed: open your phone with [Tab], pick a strain and text the dealer.";
            else if (needJoint && inv.JointCount == 0) todo = "Roll a joint at a rolling tray (in your house or a portable one) with [E].";
            else todo = "Light it up: press [H], then hold [H] to take a pull. [G] passes it on.";

            return "<color=#1f8a83><b>Getting started</b></color>\n" + todo;
        }

        private void EnsureCard()
        {
            if (card != null) return;
            var panel = UiFactory.MakePanel(UiFactory.Overlay.transform, "GoalCard", UiTheme.CreamGlass);
            card = panel.rectTransform;
            // First sibling, so it draws behind everything else on the overlay.
            card.SetAsFirstSibling();
            // Top-left corner, 440px wide.
            UiFactory.Place(card, new Vector2(0, 1), new Vector2(0, 1), new Vector2(26, -26), new Vector2(440, 96));
            var sh = panel.gameObject.AddComponent<UnityEngine.UI.Shadow>();
            sh.effectColor = UiTheme.Shadow; sh.effectDistance = new Vector2(0, -4f);
            var accent = UiFactory.NewRect("Accent", card);
            UiTheme.Round(accent.gameObject.AddComponent<UnityEngine.UI.Image>(), UiTheme.Teal, 4);
            UiFactory.Place(accent, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(12, 0), new Vector2(6, 66));
            label = UiFactory.MakeLabel(card, "", 20, TextAnchor.MiddleLeft, UiTheme.Ink);
            label.supportRichText = true;
            UiFactory.Stretch(label.rectTransform, 0f);
            // The 30 px left inset keeps the text clear of the accent bar.
            label.rectTransform.offsetMin = new Vector2(30, 8);
            label.rectTransform.offsetMax = new Vector2(-14, -8);
        }

        private string lastText = string.Empty;
    }
}
