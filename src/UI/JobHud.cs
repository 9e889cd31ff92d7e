/*
 * Draws the local job state from JobUI's three events and JobSite.LocalPrompt, which it polls each
 * frame. The widgets are built on the first event, or on the first frame with a prompt, and panel
 * serves as the built-yet marker. The panel and the card follow each panel update, and a null
 * update hides both. The result card and the pay line each show for five seconds of unscaled time.
 * A payment keeps the result card up at least as long as the pay line.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using WeedGame.Economy;
using WeedGame.Player;

namespace WeedGame.UI
{
    /// <summary>
    /// The job panel, the shift's result card and the pay line, plus the job's own world prompt.
    /// Pure view of <see cref="JobUI"/> and <see cref="JobSite.LocalPrompt"/>.
    /// </summary>
    public class JobHud : MonoBehaviour
    {
        RectTransform panel, tutorialBg, cardRoot, meterRoot, result;
        Text title, rank, counter, timer, instruction, feedback, tutorial, footer, cardTitle, card, meterLabel;
        Text resGrade, resTitle, resBody, paid, prompt;
        Image fill, meterBand, meterMark;
        /// <summary>
        /// Unscaled times at which the result card and the pay line expire.
        /// </summary>
        float resultUntil, paidUntil;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            // Guards against a second HUD when one already exists.
            if (FindAnyObjectByType<JobHud>())
                return;
            DontDestroyOnLoad(new GameObject("JobHud").AddComponent<JobHud>().gameObject);
        }

        void OnEnable()
        {
            // Subscribed only while enabled, so a disabled HUD misses updates rather than drawing
            // them later.
            JobUI.PanelUpdated += OnPanel;
            JobUI.ResultShown += OnResult;
            JobUI.Paid += OnPaid;
        }

        void OnDisable()
        {
            JobUI.PanelUpdated -= OnPanel;
            JobUI.ResultShown -= OnResult;
            JobUI.Paid -= OnPaid;
        }

        static Text Label(Transform parent, int size, TextAnchor align, Color color, Vector2 anchor, Vector2 pos, Vector2 box)
        {
            var t = UiFactory.MakeLabel(parent, "", size, align, color);
            // Rich text is on because the result body uses bold and italic tags.
            t.supportRichText = true;
            UiFactory.Place(t.rectTransform, anchor, anchor, pos, box);
            return t;
        }

        static RectTransform Box(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, Color color)
        {
            var img = UiFactory.MakePanel(parent, name, color);
            UiFactory.Place(img.rectTransform, anchor, anchor, pos, size);
            // Boxes don't catch raycasts, so clicks reach whatever is under the HUD.
            img.raycastTarget = false;
            return img.rectTransform;
        }

        /// <summary>Built on first use: the first panel, result, pay or prompt.</summary>
        void Build()
        {
            var root = UiFactory.Overlay.transform;
            Vector2 tl = new Vector2(0f, 1f), tr = new Vector2(1f, 1f), bl = Vector2.zero, br = new Vector2(1f, 0f);
            panel = Box("JobPanel", root, new Vector2(0.5f, 0f), new Vector2(0, 26), new Vector2(860, 190), UiFactory.PanelColor);
            title = UiFactory.Heading(Label(panel, 28, TextAnchor.MiddleLeft, UiFactory.AccentColor, tl, new Vector2(26, -14), new Vector2(480, 36)));
            rank = Label(panel, 18, TextAnchor.MiddleRight, UiTheme.InkSoft, tr, new Vector2(-26, -12), new Vector2(300, 24));
            counter = Label(panel, 20, TextAnchor.MiddleRight, UiTheme.Ink, tr, new Vector2(-120, -38), new Vector2(300, 26));
            timer = UiFactory.Heading(Label(panel, 22, TextAnchor.MiddleRight, UiTheme.Ink, tr, new Vector2(-26, -38), new Vector2(90, 26)));
            instruction = Label(panel, 23, TextAnchor.MiddleLeft, UiTheme.Ink, tl, new Vector2(26, -64), new Vector2(800, 60));
            var track = Box("Track", panel, bl, new Vector2(26, 40), new Vector2(808, 12), UiTheme.Sand);
            fill = UiFactory.MakePanel(track, "Fill", UiTheme.Teal);
            fill.rectTransform.anchorMin = Vector2.zero;
            // The fill is sized only by its anchors: anchorMax.x is set to the progress later. For
            // example, 0.4 covers 40% of the 808-wide track, about 323 units.
            fill.rectTransform.offsetMin = fill.rectTransform.offsetMax = Vector2.zero;
            footer = Label(panel, 16, TextAnchor.MiddleRight, UiTheme.InkSoft, br, new Vector2(-26, 8), new Vector2(800, 24));
            feedback = UiFactory.Heading(Label(panel, 26, TextAnchor.MiddleCenter, UiTheme.TealDeep, new Vector2(0.5f, 1f), new Vector2(0, 62), new Vector2(860, 38)));
            // The tutorial box sits above the panel, so feedback moves from 62 to 172 when a
            // tutorial shows.
            tutorialBg = Box("Tutorial", panel, new Vector2(0.5f, 1f), new Vector2(0, 130), new Vector2(860, 120), UiTheme.Sand);
            tutorial = UiFactory.MakeLabel(tutorialBg, "", 19, TextAnchor.MiddleLeft, UiTheme.Ink);
            UiFactory.Stretch(tutorial.rectTransform, 14);

            // The pivot equals the top-right anchor, so this 36-wide meter hangs outside the
            // panel: its right edge is 60 units past the panel's right edge, and its left edge is
            // 24 past it.
            meterRoot = Box("Meter", panel, tr, new Vector2(60, 0), new Vector2(36, 190), UiTheme.Sand);
            meterBand = UiFactory.MakePanel(meterRoot, "Band", UiTheme.Leaf);
            meterMark = UiFactory.MakePanel(meterRoot, "Mark", UiTheme.Ink);
            meterMark.rectTransform.sizeDelta = new Vector2(44, 6);
            meterLabel = Label(meterRoot, 15, TextAnchor.MiddleCenter, UiTheme.InkSoft, new Vector2(0.5f, 0f), new Vector2(0, -22), new Vector2(120, 20));

            cardRoot = Box("JobCard", root, tr, new Vector2(-30, -140), new Vector2(340, 360), UiFactory.PanelColor);
            cardTitle = UiFactory.Heading(Label(cardRoot, 22, TextAnchor.MiddleLeft, UiFactory.AccentColor, tl, new Vector2(20, -14), new Vector2(300, 30)));
            card = Label(cardRoot, 18, TextAnchor.UpperLeft, UiTheme.Ink, tl, new Vector2(20, -50), new Vector2(300, 300));

            result = Box("JobResult", root, new Vector2(0.5f, 0.5f), new Vector2(0, 60), new Vector2(520, 470), UiFactory.PanelColor);
            UiFactory.Card(result.GetComponent<Image>());
            resGrade = UiFactory.Heading(Label(result, 56, TextAnchor.MiddleCenter, UiTheme.Ink, new Vector2(0.5f, 1f), new Vector2(0, -16), new Vector2(500, 70)));
            resTitle = Label(result, 20, TextAnchor.MiddleCenter, UiTheme.InkSoft, new Vector2(0.5f, 1f), new Vector2(0, -90), new Vector2(500, 26));
            resBody = Label(result, 19, TextAnchor.UpperLeft, UiTheme.Ink, new Vector2(0.5f, 1f), new Vector2(0, -124), new Vector2(440, 340));
            paid = UiFactory.Heading(Label(root, 26, TextAnchor.MiddleCenter, UiFactory.AccentColor, new Vector2(0.5f, 0.5f), new Vector2(0, -200), new Vector2(900, 36)));
            prompt = Label(root, 24, TextAnchor.MiddleCenter, Color.white, new Vector2(0.5f, 0.5f), new Vector2(0, -80), new Vector2(900, 32));
            // Everything starts hidden, and only the events and Update turn pieces on.
            foreach (var t in new Component[] { panel, cardRoot, result, paid, prompt }) t.gameObject.SetActive(false);
        }

        void OnPanel(JobUI.Panel? update)
        {
            if (panel == null) Build();
            panel.gameObject.SetActive(update.HasValue);
            // Without a panel update, the job card goes too.
            if (!update.HasValue) { cardRoot.gameObject.SetActive(false); return; }
            var p = update.Value;
            title.text = p.title;
            rank.text = p.rank;
            counter.text = p.counter;
            // A negative timer hides it. CeilToInt turns 3.2 seconds into "4s", and the timer
            // turns coral at or under timerWarn.
            timer.gameObject.SetActive(p.timer >= 0f);
            timer.text = Mathf.CeilToInt(p.timer) + "s";
            timer.color = p.timer <= p.timerWarn ? UiTheme.Coral : UiTheme.Ink;
            instruction.text = p.instruction;
            // A negative progress hides the whole track, and other values are clamped to 0 through
            // 1.
            fill.transform.parent.gameObject.SetActive(p.progress >= 0f);
            fill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(p.progress), 1f);
            // Feedback fades out by blanking once it is 2.4 seconds old, but its colour is still
            // set.
            bool fb = !string.IsNullOrEmpty(p.feedback) && p.feedbackAge < 2.4f;
            feedback.text = fb ? p.feedback : "";
            feedback.color = p.feedbackBad ? UiTheme.Coral : UiTheme.TealDeep;
            tutorialBg.gameObject.SetActive(!string.IsNullOrEmpty(p.tutorial));
            tutorial.text = p.tutorial;
            feedback.rectTransform.anchoredPosition = new Vector2(0, tutorialBg.gameObject.activeSelf ? 172 : 62);
            footer.text = p.footer;
            cardRoot.gameObject.SetActive(!string.IsNullOrEmpty(p.card));
            cardTitle.text = p.cardTitle;
            card.text = p.card;
            meterRoot.gameObject.SetActive(p.meter >= 0f);
            meterBand.rectTransform.anchorMin = new Vector2(0f, Mathf.Clamp01(p.meterLo));
            // The band is kept at least 0.02 tall. For example, lo 0.5 with hi 0.4 draws 0.5 to
            // 0.52.
            meterBand.rectTransform.anchorMax = new Vector2(1f, Mathf.Clamp01(Mathf.Max(p.meterHi, p.meterLo + 0.02f)));
            meterBand.rectTransform.offsetMin = meterBand.rectTransform.offsetMax = Vector2.zero;
            // The mark sits at the meter's fraction of the meter height.
            meterMark.rectTransform.anchorMin = meterMark.rectTransform.anchorMax = new Vector2(0.5f, Mathf.Clamp01(p.meter));
            meterLabel.text = p.meterLabel;
        }

        void OnResult(JobUI.Result r)
        {
            if (panel == null) Build();
            resGrade.text = r.gradeName;
            resGrade.color = UiTheme.GradeInk(r.grade);
            resTitle.text = $"{r.title}  -  score {r.score} / 100";
            var sb = new StringBuilder();
            // Each part is clamped to 0 through 1 and shown as a whole percent, so 0.876 becomes
            // 88. A name without a value shows 0.
            for (int i = 0; r.partNames != null && i < r.partNames.Length; i++)
                sb.Append(r.partNames[i]).Append(": ").Append(r.parts != null && i < r.parts.Length ? Mathf.RoundToInt(Mathf.Clamp01(r.parts[i]) * 100f) : 0).Append('\n');
            // The sign comes from gradePay, so -15 prints as "-$15".
            sb.Append($"\nBase pay  ${r.basePay}\nGrade  {(r.gradePay < 0 ? "-" : "+")}${Mathf.Abs(r.gradePay)}\nTips  +${r.tips}\n");
            // The night line shows only for positive night pay.
            if (r.nightPay > 0) sb.Append($"Night shift  +${r.nightPay}\n");
            sb.Append($"<b>Total  ${r.total}</b>\n\n{r.rankLine}");
            if (!string.IsNullOrEmpty(r.note)) sb.Append("\n<i>").Append(r.note).Append("</i>");
            resBody.text = sb.ToString();
            result.gameObject.SetActive(true);
            resultUntil = Time.unscaledTime + 5f;
        }

        void OnPaid(int total, bool promoted, string rankLine)
        {
            if (panel == null) Build();
            paid.text = promoted ? $"Paid ${total}  -  Promoted! {rankLine}" : $"Paid ${total}  -  {rankLine}";
            paid.gameObject.SetActive(true);
            paidUntil = Time.unscaledTime + 5f;
            // The result card stays up at least until the pay line goes.
            resultUntil = Mathf.Max(resultUntil, paidUntil);
        }

        void Update()
        {
            string p = JobSite.LocalPrompt;
            // Nothing is built until there is a prompt or an event.
            if (panel == null && p == null) return;
            if (panel == null) Build();
            prompt.gameObject.SetActive(p != null);
            prompt.text = p;
            // Unscaled time lets the cards expire even when time scale is 0.
            if (result.gameObject.activeSelf && Time.unscaledTime > resultUntil) result.gameObject.SetActive(false);
            if (paid.gameObject.activeSelf && Time.unscaledTime > paidUntil) paid.gameObject.SetActive(false);
        }
    }
}
