/*
 * Builds a full-screen logbook overlay listing the local player's tracked stats and every
 * achievement with its progress. A bootstrap creates one persistent instance after the first scene
 * load, and the J key or Toggle opens it. Opening subscribes to the player's PlayerStats Changed
 * event, and that handler only sets a dirty flag; Update then rebuilds the whole tree at most once
 * per frame while open. Closing unsubscribes, destroys the tree and pops the UiFocus entry pushed
 * on open, so Open and Close must stay paired.
 */
using UnityEngine;
using UnityEngine.UI;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Player;

namespace WeedGame.UI
{
    /// <summary>
    /// The player's logbook, opened with J. Two columns: every tracked number, then the
    /// full trophy case with a progress bar on the ones still in the making. Reads
    /// PlayerStats directly and listens for changes, so it never shows stale counts.
    /// </summary>
    public class JournalUI : MonoBehaviour
    {
        /// <summary>
        /// Static handle read by IsOpen and Toggle; Awake sets it, so it points at the most
        /// recently awakened instance.
        /// </summary>
        static JournalUI instance;

        GameObject root;
        bool open;
        /// <summary>
        /// The stats object subscribed to while open, kept so Close unsubscribes from that same
        /// object even if the local player has since changed.
        /// </summary>
        PlayerStats tracked;
        /// <summary>
        /// Set by the Changed handler so that many stat changes in one frame cost a single rebuild
        /// in Update.
        /// </summary>
        bool dirty;

        public static bool IsOpen => instance != null && instance.open;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            // Runs once, after the first scene load; the guard keeps it to one logbook, and the
            // logbook is kept across later scene loads.
            if (FindAnyObjectByType<JournalUI>() != null) return;
            instance = new GameObject("JournalUI").AddComponent<JournalUI>();
            DontDestroyOnLoad(instance.gameObject);
        }

        void Awake() => instance = this;

        public static void Toggle()
        {
            if (instance == null) return;
            // Closing is always allowed. Opening needs no other UiFocus panel up and a spawned
            // local player, because Open reads PlayerInteractor.Local without a null check.
            if (instance.open)
                instance.Close();
            else if (!UiFocus.IsOpen && PlayerInteractor.Local != null)
                instance.Open();
        }

        void Update()
        {
            // With no local player, the journal shuts itself and the J key is ignored.
            if (PlayerInteractor.Local == null)
            {
                if (open) Close();
                return;
            }

            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && kb.jKey.wasPressedThisFrame)
                Toggle();

            // Rebuilds only while open. Changes made while closed need no catching up, because
            // Open always does a fresh Build.
            if (open && dirty)
            {
                dirty = false;
                Build();
            }
        }

        void Open()
        {
            // The player may lack PlayerStats; tracked then stays null, every stat shows 0 and no
            // trophy counts as earned.
            tracked = PlayerInteractor.Local.GetComponent<PlayerStats>();
            if (tracked != null)
                tracked.Changed += OnChanged;

            open = true;
            Build();
            // Registers Close with UiFocus as this panel's closer; Close pops the same entry
            // again.
            UiFocus.Push(this, Close);
            Audio.GameAudio.Play("pickup", 0.4f, 1f);
        }

        void Close()
        {
            // The guard makes Close idempotent, so the button, Toggle, UiFocus and the no-player
            // check in Update can all call it without unsubscribing or popping twice.
            if (!open) return;
            open = false;
            if (tracked != null)
                tracked.Changed -= OnChanged;
            tracked = null;

            if (root != null) Destroy(root);
            root = null;
            UiFocus.Pop(this);
        }

        void OnChanged() => dirty = true;

        void Build()
        {
            // Each Build throws away the previous tree and recreates every element rather than
            // updating labels in place.
            if (root != null) Destroy(root);

            var canvas = UiFactory.NewRect("Journal", UiFactory.Overlay.transform);
            root = canvas.gameObject;
            UiFactory.Stretch(canvas);
            root.AddComponent<Image>().color = UiTheme.Scrim;

            var card = UiFactory.MakePanel(canvas, "Card", UiFactory.PanelColor);
            UiFactory.Place(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1240, 860));

            // Earned trophies are counted in a separate pass because the title showing the count
            // is created before the trophy rows.
            var earned = 0;
            foreach (var a in AchievementDatabase.All)
                if (tracked != null && tracked.Has(a.id)) earned++;

            var title = UiFactory.MakeLabel(card.transform,
                $"Journal   -   {earned}/{AchievementDatabase.All.Length} trophies", 42);
            title.alignment = TextAnchor.MiddleLeft;
            title.color = UiFactory.AccentColor;
            UiFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(34, -18), new Vector2(900, 56));

            var close = UiFactory.MakeButton(card.transform, "Close (J)", Close, new Vector2(150, 48));
            UiFactory.Place((RectTransform)close.transform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-24, -22), new Vector2(150, 48));
            close.GetComponentInChildren<Text>().fontSize = 22;

            var statsScroll = UiFactory.MakeScroll(card.transform, out var statsContent, 2f, 16);
            UiFactory.Place((RectTransform)statsScroll.transform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 24), new Vector2(380, 740));

            var head = UiFactory.MakeLabel(statsContent, "Your numbers", 28);
            head.alignment = TextAnchor.MiddleLeft;
            head.color = UiTheme.SunsetInk;
            UiFactory.Fixed(head, 40);

            // Relies on StatKey values running from 0 up to, but not including, Count.
            for (var i = 0; i < (int)StatKey.Count; i++)
            {
                var key = (StatKey)i;
                var value = tracked != null ? tracked.Get(key) : 0;
                // Money-like stats get a dollar sign. N0 adds group separators and drops decimals,
                // e.g. 12345 shows as "$12,345" under a culture that uses commas.
                var shown = key is StatKey.MoneyEarned or StatKey.CasinoWagered or StatKey.CasinoBiggestWin
                    ? "$" + value.ToString("N0")
                    : value.ToString("N0");

                var row = UiFactory.MakeLabel(statsContent, $"{AchievementDatabase.StatLabel(key)}:  <b>{shown}</b>", 19);
                row.alignment = TextAnchor.MiddleLeft;
                row.color = UiTheme.Ink;
                row.supportRichText = true;
                UiFactory.Fixed(row, 28);
            }

            var trophyScroll = UiFactory.MakeScroll(card.transform, out var trophyContent, 8f, 8);
            UiFactory.Place((RectTransform)trophyScroll.transform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-24, 24), new Vector2(790, 740));

            foreach (var achievement in AchievementDatabase.All)
            {
                var a = achievement;
                var got = tracked != null && tracked.Has(a.id);
                var value = tracked != null ? tracked.Get(a.stat) : 0;

                var row = UiFactory.MakePanel(trophyContent, "Trophy",
                    got ? UiTheme.RowTint(UiTheme.Gold, 0.35f) : UiTheme.Sand);
                UiFactory.Fixed(row, 78);

                var text = UiFactory.MakeLabel(row.transform,
                    $"{(got ? "<color=#d96b28>*</color> " : "")}{a.name}\n<size=18><color=#7a6660>{a.description}</color></size>", 26);
                text.alignment = TextAnchor.MiddleLeft;
                text.color = UiTheme.Ink;
                text.supportRichText = true;
                UiFactory.Stretch(text.rectTransform);
                text.rectTransform.offsetMin = new Vector2(18, 0);
                text.rectTransform.offsetMax = new Vector2(-230, 0);

                // Fill fraction for the bar, clamped to 0..1: with value 30 and goal 120 it is
                // 0.25, and with value 200 it is 1.
                var fraction = Mathf.Clamp01((float)value / a.goal);
                // Earned trophies show their reward instead of progress. Unearned ones cap the
                // count at the goal, so value 200 against goal 120 reads "120 / 120".
                var progress = got
                    ? $"+${a.reward}"
                    : $"{Mathf.Min(value, a.goal)} / {a.goal}";
                var prog = UiFactory.MakeLabel(row.transform, progress, 24);
                prog.alignment = TextAnchor.MiddleRight;
                prog.color = got ? UiTheme.SunsetInk : UiTheme.InkSoft;
                UiFactory.Stretch(prog.rectTransform);
                prog.rectTransform.offsetMax = new Vector2(-18, 10);
                prog.rectTransform.offsetMin = new Vector2(0, 0);

                // progress bar along the bottom edge
                var barBg = UiFactory.MakePanel(row.transform, "BarBg", UiTheme.SandDeep);
                UiFactory.Place(barBg.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(774, 6));
                // Place gives a fixed width first; widening anchorMax to x 1 and zeroing the width
                // delta then stretch the background across the full row.
                barBg.rectTransform.anchorMax = new Vector2(1, 0);
                barBg.rectTransform.sizeDelta = new Vector2(0, 6);

                var bar = UiFactory.MakePanel(barBg.transform, "Bar", got ? new Color(1f, 0.85f, 0.3f) : UiFactory.ButtonColor);
                bar.rectTransform.anchorMin = Vector2.zero;
                // The fill's width comes purely from its anchor: anchorMax x equal to fraction
                // covers that share of the background.
                bar.rectTransform.anchorMax = new Vector2(fraction, 1);
                bar.rectTransform.offsetMin = Vector2.zero;
                bar.rectTransform.offsetMax = Vector2.zero;
            }
        }
    }
}
