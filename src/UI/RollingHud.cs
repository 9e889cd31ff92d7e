/*
 * Builds a bottom-of-screen rolling panel and a centered result card the first time RollingUI
 * raises an event, then mirrors each event into labels, pips, a progress bar, a speed gauge and
 * score bars. The static events StepUpdated and ResultShown drive OnStep and OnResult. These
 * handlers only set texts, colors and target values. Update animates toward those targets in
 * unscaled time: it fades the panel, eases the progress fill, shrinks the step flash and times out
 * the card. A null step hides the panel, and a step with a new index resets progress and lays out
 * the pips again.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using WeedGame.Economy;
using WeedGame.Player;

namespace WeedGame.UI
{
    /// <summary>
    /// The live rolling screen: readable at a glance, one instruction at a time,
    /// plus the result score card. Pure view of <see cref="RollingUI"/>.
    /// </summary>
    public class RollingHud : MonoBehaviour
    {
        /// <summary>
        /// Length of the pip and pip-label arrays; when a step reports a count above this, OnStep
        /// shows only the first eight pips.
        /// </summary>
        const int MaxSteps = 8;

        CanvasGroup group;
        RectTransform panel;
        Image[] pips;
        Text[] pipLabels;
        Text title, instruction, footer, feedback, tutorial;
        Image tutorialBg;
        Image fill;
        RectTransform speedRoot;
        Image speedFill, speedMarker;

        /// <summary>
        /// shownProgress eases toward targetProgress in Update; both stay in 0..1 and shownProgress
        /// becomes the fill's right anchor.
        /// </summary>
        float shownProgress, targetProgress;
        /// <summary>
        /// True from a non-null step until a null step arrives; it sets the direction of the panel
        /// fade in Update.
        /// </summary>
        bool visible;
        /// <summary>
        /// Set to 1 on a step change and decayed at 2.5 per second, so the current pip pops to 1.5x
        /// scale and shrinks back over 0.4 s.
        /// </summary>
        float stepFlash;

        // --- Result card ---
        CanvasGroup cardGroup;
        RectTransform card;
        Text cardGrade, cardScore, cardJoint, cardEffect, cardBest;
        Image[] cardBars;
        Text[] cardBarLabels;
        /// <summary>
        /// Unscaled time at which the result card starts fading out.
        /// </summary>
        float cardUntil;

        /// <summary>
        /// The lookup stops a second HUD from being created when one already exists;
        /// DontDestroyOnLoad keeps this instance and its event subscriptions across scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (FindAnyObjectByType<RollingHud>())
                return;
            DontDestroyOnLoad(new GameObject("RollingHud").AddComponent<RollingHud>().gameObject);
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable keeps the static events from calling
        /// into a disabled or destroyed HUD.
        /// </summary>
        void OnEnable()
        {
            RollingUI.StepUpdated += OnStep;
            RollingUI.ResultShown += OnResult;
        }

        void OnDisable()
        {
            RollingUI.StepUpdated -= OnStep;
            RollingUI.ResultShown -= OnResult;
        }

        /// <summary>
        /// Adds a soft offset drop shadow and returns the same Text, so it can wrap a MakeLabel
        /// call inline.
        /// </summary>
        static Text Shadowed(Text t)
        {
            var sh = t.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0.35f, 0.18f, 0.12f, 0.18f);
            sh.effectDistance = new Vector2(1.5f, -1.5f);
            return t;
        }

        /// <summary>
        /// Creates every panel element once under UiFactory.Overlay. OnStep and OnResult call it
        /// lazily when panel is null, and Update does nothing until then. The panel starts
        /// transparent and non-blocking so it never catches clicks.
        /// </summary>
        void Build()
        {
            panel = UiFactory.NewRect("RollingHud", UiFactory.Overlay.transform);
            UiFactory.Place(panel, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0, 26), new Vector2(820, 196));
            group = panel.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            group.interactable = false;

            var bg = panel.gameObject.AddComponent<Image>();
            UiTheme.Round(bg, UiFactory.PanelColor, 22);

            // Action pips run across the top.
            pips = new Image[MaxSteps];
            pipLabels = new Text[MaxSteps];
            // Pips are created at zero offset here; LayoutPips moves them once a step count is
            // known.
            for (int i = 0; i < MaxSteps; i++)
            {
                var p = UiFactory.MakePanel(panel, "Pip" + i, Color.white);
                UiFactory.Place(p.rectTransform, new Vector2(0f, 1f), new Vector2(0.5f, 0.5f), Vector2.zero,
                    new Vector2(16, 16));
                pips[i] = p;
                var l = UiFactory.MakeLabel(panel, "", 15, TextAnchor.MiddleCenter, UiTheme.Ink);
                UiFactory.Place(l.rectTransform, new Vector2(0f, 1f), new Vector2(0.5f, 0.5f), Vector2.zero,
                    new Vector2(110, 22));
                pipLabels[i] = l;
            }

            title = Shadowed(UiFactory.MakeLabel(panel, "", 30, TextAnchor.MiddleLeft, UiFactory.AccentColor));
            UiFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(28, -64), new Vector2(760, 40));

            instruction = UiFactory.MakeLabel(panel, "", 23, TextAnchor.MiddleLeft, UiTheme.Ink);
            instruction.supportRichText = true;
            UiFactory.Place(instruction.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(28, -104), new Vector2(770, 36));

            // Progress track + fill.
            var track = UiFactory.MakePanel(panel, "Track", UiTheme.Sand);
            UiFactory.Place(track.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(28, 38), new Vector2(764, 12));
            // The fill's right edge is anchored at anchorMax.x with zero offsets, so its width is
            // the track width times progress, e.g. 0.5 gives 382 of 764 px.
            fill = UiFactory.MakePanel(track.transform, "Fill", Color.white);
            fill.sprite = UiTheme.SunsetBar;
            fill.rectTransform.anchorMin = Vector2.zero;
            fill.rectTransform.anchorMax = new Vector2(0f, 1f);
            fill.rectTransform.pivot = new Vector2(0f, 0.5f);
            fill.rectTransform.offsetMin = Vector2.zero;
            fill.rectTransform.offsetMax = Vector2.zero;

            footer = UiFactory.MakeLabel(panel, "", 16, TextAnchor.MiddleRight, UiTheme.InkSoft);
            UiFactory.Place(footer.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-28, 8), new Vector2(760, 24));

            // Live push-speed gauge: the safe push is a region, not a full stop.
            speedRoot = UiFactory.NewRect("Speed", panel);
            UiFactory.Place(speedRoot, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-28, -52), new Vector2(220, 22));
            var speedBg = speedRoot.gameObject.AddComponent<Image>();
            UiTheme.Round(speedBg, new Color(UiTheme.Coral.r, UiTheme.Coral.g, UiTheme.Coral.b, 0.45f), 8);
            // The safe region spans the left two thirds of the gauge, which matches OnStep's speed
            // / 1.5 mapping: a speed of 1 lands on the boundary.
            var safe = UiFactory.MakePanel(speedRoot, "Safe",
                new Color(UiTheme.Teal.r, UiTheme.Teal.g, UiTheme.Teal.b, 0.70f));
            safe.rectTransform.anchorMin = Vector2.zero;
            safe.rectTransform.anchorMax = new Vector2(2f / 3f, 1f);
            safe.rectTransform.offsetMin = safe.rectTransform.offsetMax = Vector2.zero;
            speedMarker = UiFactory.MakePanel(speedRoot, "Marker", UiTheme.Ink);
            speedMarker.rectTransform.anchorMin = speedMarker.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            speedMarker.rectTransform.sizeDelta = new Vector2(6f, 30f);
            var speedLabel = UiFactory.MakeLabel(speedRoot, "push speed", 15, TextAnchor.MiddleCenter,
                UiTheme.InkSoft);
            UiFactory.Place(speedLabel.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0f),
                new Vector2(0, 2), new Vector2(220, 20));
            // Hidden until a step reports a speed.
            speedRoot.gameObject.SetActive(false);

            // Center feedback.
            feedback = Shadowed(UiFactory.MakeLabel(panel, "", 26, TextAnchor.MiddleCenter, UiTheme.SunsetInk));
            // Anchored to the panel top with a bottom pivot, so the label sits 12 px above the
            // panel; OnStep raises it to 150 while the tutorial chip, which reaches up to 142, is
            // visible.
            UiFactory.Place(feedback.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0f),
                new Vector2(0, 12), new Vector2(900, 38));

            // Tutorial chip.
            tutorialBg = UiFactory.MakePanel(panel, "Tutorial", UiTheme.Sand);
            UiFactory.Place(tutorialBg.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0f),
                new Vector2(0, 58), new Vector2(820, 84));
            tutorial = UiFactory.MakeLabel(tutorialBg.transform, "", 20, TextAnchor.MiddleLeft, UiTheme.Ink);
            UiFactory.Stretch(tutorial.rectTransform, 0f);
            tutorial.rectTransform.offsetMin = new Vector2(20, 6);
            tutorial.rectTransform.offsetMax = new Vector2(-20, -6);

            BuildCard();
        }

        /// <summary>
        /// Builds the centered result card, inactive and fully transparent; OnResult fills and
        /// activates it, and Update fades it and deactivates it again.
        /// </summary>
        void BuildCard()
        {
            card = UiFactory.NewRect("RollResult", UiFactory.Overlay.transform);
            UiFactory.Place(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0, 90), new Vector2(520, 400));
            cardGroup = card.gameObject.AddComponent<CanvasGroup>();
            cardGroup.alpha = 0f;
            cardGroup.blocksRaycasts = false;
            var bg = card.gameObject.AddComponent<Image>();
            UiTheme.Round(bg, UiFactory.PanelColor, 26);
            UiFactory.Card(bg);

            cardGrade = Shadowed(UiFactory.MakeLabel(card, "", 60, TextAnchor.MiddleCenter, UiTheme.Ink));
            cardGrade.fontStyle = FontStyle.Bold;
            UiFactory.Place(cardGrade.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0, -14), new Vector2(500, 70));
            cardJoint = UiFactory.MakeLabel(card, "", 20, TextAnchor.MiddleCenter, UiTheme.InkSoft);
            UiFactory.Place(cardJoint.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0, -84), new Vector2(500, 26));
            cardScore = UiFactory.MakeLabel(card, "", 24, TextAnchor.MiddleCenter, UiTheme.SunsetInk);
            UiFactory.Place(cardScore.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0, -112), new Vector2(500, 30));

            string[] barNames = { "Grind", "Crutch", "Sprinkle", "Tightness", "Seal" };
            cardBars = new Image[5];
            cardBarLabels = new Text[5];
            // Each row sits 36 px below the last, starting at -158, so the fifth row lands at
            // -302; bar fills use the same anchorMax.x width trick as the progress fill.
            for (int i = 0; i < 5; i++)
            {
                float y = -158f - i * 36f;
                var barName = UiFactory.MakeLabel(card, barNames[i], 20, TextAnchor.MiddleLeft, UiTheme.Ink);
                UiFactory.Place(barName.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                    new Vector2(34, y), new Vector2(130, 28));
                var barTrack = UiFactory.MakePanel(card, "Track" + i, UiTheme.Sand);
                UiFactory.Place(barTrack.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                    new Vector2(170, y), new Vector2(250, 14));
                var barFill = UiFactory.MakePanel(barTrack.transform, "Bar", UiFactory.AccentColor);
                barFill.rectTransform.anchorMin = Vector2.zero;
                barFill.rectTransform.anchorMax = new Vector2(0f, 1f);
                barFill.rectTransform.offsetMin = barFill.rectTransform.offsetMax = Vector2.zero;
                cardBars[i] = barFill;
                var barValue = UiFactory.MakeLabel(card, "", 18, TextAnchor.MiddleRight, UiTheme.InkSoft);
                UiFactory.Place(barValue.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                    new Vector2(430, y), new Vector2(60, 28));
                cardBarLabels[i] = barValue;
            }

            cardEffect = UiFactory.MakeLabel(card, "", 20, TextAnchor.MiddleCenter, UiTheme.TealDeep);
            UiFactory.Place(cardEffect.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0, 38), new Vector2(500, 28));
            cardBest = Shadowed(UiFactory.MakeLabel(card, "", 20, TextAnchor.MiddleCenter, UiTheme.SunsetInk));
            UiFactory.Place(cardBest.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0, 10), new Vector2(500, 26));

            card.gameObject.SetActive(false);
        }

        /// <summary>
        /// A null step means rolling ended: the panel fades out in Update, and the last texts stay
        /// in place until the next step.
        /// </summary>
        void OnStep(RollingUI.Step? step)
        {
            if (panel == null)
                Build();

            if (!step.HasValue)
            {
                visible = false;
                return;
            }

            var s = step.Value;
            // Coming back from hidden resets shownStep to -1, so even a repeat of the last index
            // counts as a new step below, which re-lays the pips and flashes the current one.
            if (!visible)
            {
                // Fresh start: reset progress and step tracking.
                shownProgress = 0f;
                shownStep = -1;
            }

            visible = true;
            if (s.index != shownStep)
            {
                shownStep = s.index;
                shownProgress = 0f;
                stepFlash = 1f;
                LayoutPips(s.count);
            }

            // The step number is 1-based, e.g. index 2 of count 6 shows "3/6" before the title.
            title.text = $"{s.index + 1}/{s.count}   {s.title}";
            instruction.text = s.instruction;
            footer.text = s.footer ?? "[E] cancel";

            targetProgress = Mathf.Clamp01(s.progress);

            // Feedback shows while its age is below 2.4 s; alpha stays 1 until 1.9 s and then
            // falls over the last 0.5 s, e.g. age 2.15 gives (2.4 - 2.15) / 0.5 = 0.5.
            bool showFeedback = !string.IsNullOrEmpty(s.feedback) && s.feedbackAge < 2.4f;
            feedback.text = showFeedback ? s.feedback : string.Empty;
            var fc = feedback.color;
            fc.a = showFeedback ? Mathf.Clamp01((2.4f - s.feedbackAge) / 0.5f) : 0f;
            feedback.color = fc;

            bool tut = !string.IsNullOrEmpty(s.tutorial);
            tutorialBg.gameObject.SetActive(tut);
            if (tut)
                tutorial.text = s.tutorial;
            feedback.rectTransform.anchoredPosition = new Vector2(0, tut ? 150f : 12f);

            // Speed gauge: only shown when the step reports a speed.
            bool showSpeed = s.speed >= 0f;
            speedRoot.gameObject.SetActive(showSpeed);
            if (showSpeed)
            {
                // Speed is scaled so 1.5 reaches the right end, e.g. 0.75 sits at 0.5 and 1.0 at
                // the two-thirds safe boundary; the marker turns coral above 1.
                float clamped = Mathf.Clamp01(s.speed / 1.5f);
                speedMarker.rectTransform.anchorMin = speedMarker.rectTransform.anchorMax =
                    new Vector2(clamped, 0.5f);
                speedMarker.color = s.speed <= 1f ? UiTheme.Ink : UiTheme.Coral;
            }

            // Pips beyond the count are hidden. Labels come from the fixed names table by
            // position, not from the step. Past steps show teal, the current step sunset and
            // upcoming steps sand.
            for (int i = 0; i < MaxSteps; i++)
            {
                bool on = i < s.count;
                pips[i].gameObject.SetActive(on);
                pipLabels[i].gameObject.SetActive(on);
                if (!on)
                    continue;
                pipLabels[i].text = i < names.Length ? names[i] : string.Empty;
                bool done = i < s.index;
                bool current = i == s.index;
                pips[i].color = done ? UiTheme.Teal : current ? UiTheme.Sunset : UiTheme.SandDeep;
                pipLabels[i].color = done ? UiTheme.TealDeep : current ? UiTheme.Ink : UiTheme.InkFaint;
            }
        }

        void OnResult(RollingUI.Result r)
        {
            if (panel == null)
                Build();
            // The grade color is used only when the grade indexes into JointCraft.GradeColors;
            // otherwise the grade falls back to plain ink.
            var gradeInk = r.grade >= 0 && r.grade < JointCraft.GradeColors.Length
                ? UiTheme.GradeInk(r.grade) : UiTheme.Ink;
            cardGrade.text = r.gradeName;
            cardGrade.color = gradeInk;
            cardJoint.text = $"{r.style}  -  {r.joint}";
            cardScore.text = $"Score  {r.score} / 100";

            // Values follow the same order as the card's bar names and are clamped to 0..1, e.g.
            // 0.73 gives a 73% bar, the label "73" and a color 73% of the way from coral to teal.
            float[] values = { r.grind, r.crutch, r.sprinkle, r.tight, r.seal };
            for (int i = 0; i < 5; i++)
            {
                float v = Mathf.Clamp01(values[i]);
                cardBars[i].rectTransform.anchorMax = new Vector2(v, 1f);
                cardBars[i].color = Color.Lerp(UiTheme.Coral, UiTheme.Teal, v);
                cardBarLabels[i].text = Mathf.RoundToInt(v * 100f).ToString();
            }
            cardEffect.text = r.effect;
            cardBest.text = r.newBest ? "New personal best!" : string.Empty;

            // The card stays up for 4.2 s of unscaled time before fading. Resetting alpha to 0
            // makes a new result fade in again even while an earlier card is still showing.
            card.gameObject.SetActive(true);
            cardUntil = Time.unscaledTime + 4.2f;
            cardGroup.alpha = 0f;
        }

        /// <summary>
        /// Splits the 764 px track into count equal slots and centers a pip in each; count 6 gives
        /// slots of about 127.3 px, so pip 0 sits at x about 91.7. Max(1, count) guards against
        /// dividing by zero, and all eight pips are placed, including hidden ones.
        /// </summary>
        void LayoutPips(int count)
        {
            float usable = 764f;
            float slot = usable / Mathf.Max(1, count);
            for (int i = 0; i < MaxSteps; i++)
            {
                float x = 28f + slot * (i + 0.5f);
                pips[i].rectTransform.anchoredPosition = new Vector2(x, -18f);
                pipLabels[i].rectTransform.anchoredPosition = new Vector2(x, -36f);
            }
        }

        /// <summary>
        /// -1 means no step is being shown; Update skips the pip flash while shownStep is outside
        /// 0..MaxSteps-1.
        /// </summary>
        int shownStep = -1;
        /// <summary>
        /// Pip labels by position; the last two entries are empty, so a seventh or eighth step gets
        /// no label.
        /// </summary>
        static readonly string[] names =
        {
            "Grind", "Crutch", "Sprinkle", "Roll", "Lick", "Twist", "", ""
        };

        void Update()
        {
            if (panel == null)
                return;

            // Unscaled time keeps every animation running while the time scale is zero.
            float dt = Time.unscaledDeltaTime;
            // The panel fades in at 6 per second (about 0.17 s) and out at 3 per second (about
            // 0.33 s), then deactivates once it is fully transparent and not visible.
            group.alpha = Mathf.MoveTowards(group.alpha, visible ? 1f : 0f, dt * (visible ? 6f : 3f));
            panel.gameObject.SetActive(group.alpha > 0.001f || visible);

            // A frame-rate independent ease: each frame closes 1 - e^(-12 dt) of the gap, which is
            // about 18% per frame at 60 fps.
            shownProgress = Mathf.Lerp(shownProgress, targetProgress, 1f - Mathf.Exp(-12f * dt));
            fill.rectTransform.anchorMax = new Vector2(shownProgress, 1f);

            stepFlash = Mathf.MoveTowards(stepFlash, 0f, dt * 2.5f);
            if (shownStep >= 0 && shownStep < MaxSteps)
                pips[shownStep].rectTransform.localScale = Vector3.one * (1f + 0.5f * stepFlash);

            // The card fades in at 5 per second and out at 2 per second, and grows from 0.92 to
            // full scale with its alpha; it deactivates only after the timer has passed and the
            // fade has finished.
            if (card.gameObject.activeSelf)
            {
                bool cardOn = Time.unscaledTime < cardUntil;
                cardGroup.alpha = Mathf.MoveTowards(cardGroup.alpha, cardOn ? 1f : 0f,
                    dt * (cardOn ? 5f : 2f));
                card.localScale = Vector3.one * Mathf.Lerp(0.92f, 1f, cardGroup.alpha);
                if (!cardOn && cardGroup.alpha <= 0.001f)
                    card.gameObject.SetActive(false);
            }
        }
    }
}
