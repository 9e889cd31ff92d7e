/*
 * Draws the player's everyday heads-up display on the shared overlay canvas. It builds every
 * widget in code on the first frame a local player exists, then refreshes each section once per
 * frame from Update. One instance is created before the first scene loads and kept across scene
 * changes. Update reads the local interactor, economy, dealer, high effect, smoking and bike
 * state, and a modal flag (open UI focus or an active rolling tray) hides most of it. Money
 * changes and notices arrive as events instead: OnMoney stamps a time that UpdateMoney turns into
 * a fade, and OnNotice adds toast cards that UpdateToasts ages out.
 */
using UnityEngine;
using UnityEngine.UI;
using WeedGame.Player;
using WeedGame.Economy;
using WeedGame.Effects;
using WeedGame.Interaction;
using WeedGame.Interaction.Tray;

namespace WeedGame.UI
{
    /// <summary>
    /// The everyday screen.
    ///   centre - a little light ring that wakes up when you're looking at
    ///            something, with the interaction prompt riding under it;
    ///   top    - the dealer: a leaf in a pill and an arrow that swings
    ///            round with the camera to tell you which way he is;
    ///   right  - your stash as a cream capsule, the number popping up when
    ///            money changes hands;
    ///   bottom - the stone, when you take one: a leaf and a name for how
    ///            you feel.
    /// </summary>
    public class IslandHud : MonoBehaviour
    {
        /// <summary>
        /// parent of every widget; it stays null until the first frame with a local player, and the
        /// event handlers check it to know whether the widgets exist yet.
        /// </summary>
        RectTransform root;

        // centre stage
        Image dot;
        Image ring;
        RectTransform promptPill;
        Text promptKey;
        Text promptLabel;
        GameObject promptKeyCap;
        RectTransform toastColumn;
        /// <summary>
        /// live toast cards, oldest first, each with the unscaled time it was born; OnNotice
        /// appends and trims, UpdateToasts fades and removes.
        /// </summary>
        readonly System.Collections.Generic.List<(RectTransform rect, CanvasGroup group, float born)> toasts =
            new System.Collections.Generic.List<(RectTransform, CanvasGroup, float)>();
        /// <summary>
        /// total seconds a toast stays up, fades included.
        /// </summary>
        const float ToastLife = 5.5f;

        // stash
        RectTransform moneyPill;
        CanvasGroup moneyGroup;
        Text moneyDelta;
        Text moneyTotal;
        Economy.PlayerEconomy economy;
        /// <summary>
        /// starting far in the past makes the first age about 99 s, past the 3.8 s fade-out, so the
        /// pill stays invisible until money first changes.
        /// </summary>
        float moneyShownAt = -99f;
        /// <summary>
        /// int.MinValue means no baseline yet, so OnMoney treats the next value as the starting
        /// balance and shows no delta.
        /// </summary>
        int lastMoney = int.MinValue;

        // dealer
        RectTransform dealerChip;
        Text dealerText;
        RectTransform dealerArrow;

        // stone
        RectTransform stonedCard;
        CanvasGroup stonedGroup;
        Text stonedStage;
        Text stonedTol;
        RectTransform stonedFill;
        Image stonedLeaf;

        // the roll, while it's happening: a bar filling as you hold, then the
        // ways to go - and a short reminder of the bike controls after getting on
        RectTransform smokePill;
        Text smokeText;
        RectTransform smokeFill;
        /// <summary>
        /// wasRiding and rodeAt catch the frame you get on the bike, which starts the 7 second
        /// reminder; rodeAt starts far back so no reminder shows before the first mount.
        /// </summary>
        bool wasRiding;
        float rodeAt = -99f;

        /// <summary>
        /// runs before the first scene loads; the widgets aren't built here but on the first Update
        /// with a local player.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            // keeps a single HUD if one already exists in the loaded scene.
            if (FindAnyObjectByType<IslandHud>() != null) return;
            DontDestroyOnLoad(new GameObject("IslandHud").AddComponent<IslandHud>().gameObject);
        }

        /// <summary>
        /// notices are heard only while enabled; the economy subscription is made later, in
        /// UpdateMoney, once the player's economy is found.
        /// </summary>
        void OnEnable() { HudNotice.Notified += OnNotice; }
        void OnDisable()
        {
            HudNotice.Notified -= OnNotice;
            // drops the money subscription too so a disabled HUD doesn't keep reacting to balance
            // changes.
            if (economy != null) economy.MoneyChanged -= OnMoney;
        }

        // ---------------------------------------------------------- build

        static Text Label(Transform parent, string text, int size, Color color,
                          TextAnchor anchor = TextAnchor.MiddleLeft, bool bold = false)
        {
            // rich text is turned on because the dealer and smoke lines carry <b> and <color>
            // tags; overflow lets the layout rows measure the full text width instead of clipping
            // it.
            Text t = UiFactory.MakeLabel(parent, text, size, anchor, color);
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            if (bold) t.fontStyle = FontStyle.Bold;
            return t;
        }

        /// <summary>
        /// a rounded background with a drop shadow 4 units below; placement and layout are left to
        /// the caller.
        /// </summary>
        static RectTransform Pill(Transform parent, string name, Color color, int radius = 22)
        {
            RectTransform p = UiFactory.NewRect(name, parent);
            Image bg = p.gameObject.AddComponent<Image>();
            UiTheme.Round(bg, color, radius);
            Shadow s = p.gameObject.AddComponent<Shadow>();
            s.effectColor = UiTheme.Shadow;
            s.effectDistance = new Vector2(0f, -4f);
            return p;
        }

        /// <summary>
        /// children are sized to their preferred size and not stretched, so together with the
        /// fitter the pill grows and shrinks around its contents.
        /// </summary>
        static HorizontalLayoutGroup Row(RectTransform rt, int padX, int padY, float spacing)
        {
            HorizontalLayoutGroup g = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            g.padding = new RectOffset(padX, padX, padY, padY);
            g.spacing = spacing;
            g.childAlignment = TextAnchor.MiddleCenter;
            g.childControlWidth = true;
            g.childControlHeight = true;
            g.childForceExpandWidth = false;
            g.childForceExpandHeight = false;
            // the row measures itself to fit what's in it
            ContentSizeFitter fit = rt.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return g;
        }

        /// <summary>
        /// creates every section once, leaving the prompt, dealer chip, stone card and smoke pill
        /// inactive and the money pill transparent until their Update methods decide to show them.
        /// </summary>
        void Build()
        {
            root = UiFactory.NewRect("IslandHud", UiFactory.Overlay.transform);
            UiFactory.Stretch(root, 0f);
            root.SetAsFirstSibling();      // everything below draws under the menus

            // ---------------------------------------------------- centre
            ring = MakeImage("Ring", UiTheme.Ring, new Color(1f, 1f, 1f, 0f), 30f);

            // the outline offset one unit right and down gives the small dot a dark edge.
            dot = MakeImage("Dot", UiTheme.Circle, new Color(1f, 0.97f, 0.92f, 0.85f), 7f);
            Outline dotOutline = dot.gameObject.AddComponent<Outline>();
            dotOutline.effectColor = new Color(0.2f, 0.12f, 0.1f, 0.45f);
            dotOutline.effectDistance = new Vector2(1f, -1f);

            // the prompt: [key] + label, under the dot
            promptPill = Pill(root, "Prompt", UiTheme.CreamGlass, 22);
            UiFactory.Place(promptPill, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -46f), new Vector2(200f, 50f));
            Row(promptPill, 12, 8, 12f);
            RectTransform keyRect = UiFactory.NewRect("Key", promptPill);
            UiTheme.Round(keyRect.gameObject.AddComponent<Image>(), UiTheme.TealDeep, 10);
            LayoutElement keyLe = keyRect.gameObject.AddComponent<LayoutElement>();
            keyLe.minWidth = 38f;
            keyLe.minHeight = 36f;
            // the key cap gets its own row so the letter is padded inside a cap of at least 38 by
            // 36.
            Row(keyRect, 10, 2, 0f).childAlignment = TextAnchor.MiddleCenter;
            promptKey = Label(keyRect, "E", 22, Color.white, TextAnchor.MiddleCenter, true);
            // kept so the whole cap can be hidden for prompts without a [key] prefix.
            promptKeyCap = keyRect.gameObject;
            promptLabel = Label(promptPill, "", 24, UiTheme.Ink);
            promptPill.gameObject.SetActive(false);

            // toasts stack under the prompt line
            toastColumn = UiFactory.NewRect("Toasts", root);
            UiFactory.Place(toastColumn, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -86f), new Vector2(760f, 400f));
            // toast cards added by OnNotice stack from the top centre, each at its preferred size.
            VerticalLayoutGroup vg = toastColumn.gameObject.AddComponent<VerticalLayoutGroup>();
            vg.spacing = 10f;
            vg.childAlignment = TextAnchor.UpperCenter;
            vg.childControlWidth = true;
            vg.childControlHeight = true;
            vg.childForceExpandWidth = false;
            vg.childForceExpandHeight = false;

            // ---------------------------------------------------- right
            moneyPill = Pill(root, "Money", UiTheme.CreamGlass, 22);
            UiFactory.Place(moneyPill, new Vector2(1f, 1f), new Vector2(1f, 1f),
                            new Vector2(-28f, -28f), new Vector2(200f, 50f));
            Row(moneyPill, 18, 8, 14f);
            moneyDelta = Label(moneyPill, "", 26, UiTheme.Teal, TextAnchor.MiddleCenter, true);
            moneyTotal = Label(moneyPill, "", 24, UiTheme.Ink, TextAnchor.MiddleCenter);
            moneyGroup = moneyPill.gameObject.AddComponent<CanvasGroup>();
            // the money pill is faded through its CanvasGroup rather than toggled, so it can ease
            // in and out.
            moneyGroup.alpha = 0f;

            // ---------------------------------------------------- top
            dealerChip = Pill(root, "Dealer", UiTheme.CreamGlass, 22);
            UiFactory.Place(dealerChip, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -24f), new Vector2(260f, 46f));
            Row(dealerChip, 16, 7, 10f);

            // the leaf is a fixed 26 by 26 element in the chip's row, ahead of the text and arrow.
            Image leaf = new GameObject("Leaf", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            leaf.transform.SetParent(dealerChip, false);
            leaf.sprite = UiTheme.LeafIcon;
            leaf.color = UiTheme.Leaf;
            leaf.preserveAspect = true;
            LayoutElement lLe = leaf.gameObject.AddComponent<LayoutElement>();
            lLe.preferredWidth = 26f;
            lLe.preferredHeight = 26f;

            dealerText = Label(dealerChip, "", 22, UiTheme.Ink);

            // the arrow lives in its own little box so when it spins it
            // doesn't take layout with it
            RectTransform arrowBox = UiFactory.NewRect("ArrowBox", dealerChip);
            LayoutElement aLe = arrowBox.gameObject.AddComponent<LayoutElement>();
            aLe.preferredWidth = 26f;
            aLe.preferredHeight = 26f;
            Image arrow = new GameObject("Arrow", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            arrow.transform.SetParent(arrowBox, false);
            arrow.sprite = UiTheme.Arrow;
            arrow.color = UiTheme.Sunset;
            dealerArrow = (RectTransform)arrow.transform;
            UiFactory.Stretch(dealerArrow, 0f);
            dealerChip.gameObject.SetActive(false);

            // ---------------------------------------------------- bottom
            stonedCard = Pill(root, "Stoned", UiTheme.CreamGlass, 20);
            UiFactory.Place(stonedCard, new Vector2(0f, 0f), new Vector2(0f, 0f),
                            new Vector2(26f, 26f), new Vector2(300f, 74f));
            // the border uses SandDeep at 0.9 alpha around the 20 radius card.
            UiTheme.Border(stonedCard, new Color(UiTheme.SandDeep.r, UiTheme.SandDeep.g,
                UiTheme.SandDeep.b, 0.9f), 20, 2);
            stonedGroup = stonedCard.gameObject.AddComponent<CanvasGroup>();

            // the leaf - tilts the longer you're under, and dulls when greened out
            stonedLeaf = new GameObject("Leaf", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            stonedLeaf.transform.SetParent(stonedCard, false);
            stonedLeaf.sprite = UiTheme.LeafIcon;
            stonedLeaf.color = UiTheme.Leaf;
            UiFactory.Place((RectTransform)stonedLeaf.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                            new Vector2(12f, 0f), new Vector2(46f, 46f));

            // the stage and tolerance labels are placed by hand inside the card, not by a layout
            // group.
            stonedStage = Label(stonedCard, "", 24, UiTheme.Ink, bold: true);
            UiFactory.Place(stonedStage.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                            new Vector2(66f, -8f), new Vector2(130f, 30f));
            stonedTol = Label(stonedCard, "", 16, UiTheme.InkSoft, TextAnchor.MiddleRight);
            UiFactory.Place(stonedTol.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                            new Vector2(-16f, -10f), new Vector2(120f, 26f));

            RectTransform track = UiFactory.NewRect("Track", stonedCard);
            UiTheme.Round(track.gameObject.AddComponent<Image>(), UiTheme.Sand, 8);
            UiFactory.Place(track, new Vector2(0f, 0f), new Vector2(0f, 0f),
                            new Vector2(66f, 14f), new Vector2(218f, 16f));
            // the fill's right anchor starts at zero with zero offsets, so it has no width;
            // UpdateStoned sets anchorMax.x to a fraction, and 0.5 makes it half of the 218 wide
            // track.
            stonedFill = UiFactory.NewRect("Fill", track);
            Image stonedFillImage = stonedFill.gameObject.AddComponent<Image>();
            stonedFillImage.sprite = UiTheme.SunsetBar;
            stonedFillImage.type = Image.Type.Sliced;
            stonedFill.anchorMin = Vector2.zero;
            stonedFill.anchorMax = new Vector2(0f, 1f);
            stonedFill.offsetMin = Vector2.zero;
            stonedFill.offsetMax = Vector2.zero;

            stonedCard.gameObject.SetActive(false);

            // ---------------------------------------------------- smoking
            smokePill = Pill(root, "Smoke", UiTheme.CreamGlass, 22);
            UiFactory.Place(smokePill, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                            new Vector2(0f, 34f), new Vector2(560f, 56f));
            smokeText = Label(smokePill, "", 21, UiTheme.Ink, TextAnchor.MiddleCenter);
            UiFactory.Place(smokeText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -6f), new Vector2(540f, 28f));
            RectTransform sTrack = UiFactory.NewRect("Track", smokePill);
            UiTheme.Round(sTrack.gameObject.AddComponent<Image>(), UiTheme.Sand, 6);
            UiFactory.Place(sTrack, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                            new Vector2(0f, 9f), new Vector2(360f, 10f));
            // same zero-width fill as the stone bar, widened by setting anchorMax.x in
            // UpdateSmoke.
            smokeFill = UiFactory.NewRect("Fill", sTrack);
            Image smokeFillImage = smokeFill.gameObject.AddComponent<Image>();
            smokeFillImage.sprite = UiTheme.SunsetBar;
            smokeFillImage.type = Image.Type.Sliced;
            smokeFill.anchorMin = Vector2.zero;
            smokeFill.anchorMax = new Vector2(0f, 1f);
            smokeFill.offsetMin = Vector2.zero;
            smokeFill.offsetMax = Vector2.zero;
            smokePill.gameObject.SetActive(false);
        }

        /// <summary>
        /// a centred square under root; raycasts are off so the crosshair never swallows clicks
        /// meant for things beneath it.
        /// </summary>
        Image MakeImage(string name, Sprite sprite, Color color, float size)
        {
            RectTransform rt = UiFactory.NewRect(name, root);
            UiFactory.Place(rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                            new Vector2(size, size));
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        // ---------------------------------------------------- each frame

        void Update()
        {
            // with no local player the whole HUD is hidden and nothing else runs; the first frame
            // with one builds the widgets.
            PlayerInteractor me = PlayerInteractor.Local;
            if (me == null)
            {
                if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
                return;
            }
            if (root == null) Build();
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);

            // either an open focus window or a rolling tray session counts as modal and quiets
            // most sections.
            bool modal = Player.UiFocus.IsOpen || RollingTray.LocalSessionActive;

            UpdateCrosshair(me, modal);
            UpdateMoney(me);
            UpdateToasts();
            // UpdateDealer runs before the toast column is moved so the column follows this
            // frame's chip state.
            UpdateDealer(me, modal);
            // the dealer chip appearing/leaving shouldn't walk the toasts
            toastColumn.anchoredPosition = new Vector2(0f, dealerChip.gameObject.activeSelf ? -84f : -26f);
            UpdateStoned(modal);
            UpdateSmoke(modal);
        }

        /// <summary>
        /// the prompt is split into a key cap and a label: "[E] Open door" gives key "E" and label
        /// "Open door". Only brackets closing at index 2 to 11 count, so the key is 1 to 10
        /// characters; "[]x" or an unclosed bracket is shown whole, with no cap.
        /// </summary>
        void UpdateCrosshair(PlayerInteractor me, bool modal)
        {
            // a null prompt while modal hides the pill below.
            string prompt = modal ? null : me.CurrentPrompt;
            bool riding = Bikes.PlayerBikeRider.LocalRiding;
            dot.enabled = !modal && !riding;

            // the ring wakes up when there's something to use
            bool hasPrompt = !string.IsNullOrEmpty(prompt);
            Color rc = ring.color;
            // the ring moves its alpha toward 0.9 at 6 per second, so it wakes in about 0.15 s,
            // and it stays dark while riding even if there is a prompt.
            float target = hasPrompt && !riding ? 0.9f : 0f;
            rc = new Color(UiTheme.Sunset.r, UiTheme.Sunset.g, UiTheme.Sunset.b,
                           Mathf.MoveTowards(rc.a, target, Time.unscaledDeltaTime * 6f));
            ring.color = rc;
            // the ring grows with its alpha: at alpha 0.45 it is 24 units across, at 0.9 it is 30.
            float size = Mathf.Lerp(18f, 30f, rc.a / 0.9f);
            ring.rectTransform.sizeDelta = new Vector2(size, size);
            ring.enabled = !modal;

            if (!hasPrompt)
            {
                if (promptPill.gameObject.activeSelf) promptPill.gameObject.SetActive(false);
                return;
            }

            string key = null;
            string body = prompt.Trim();
            if (body.StartsWith("["))
            {
                int close = body.IndexOf(']');
                if (close > 1 && close < 12)
                {
                    key = body.Substring(1, close - 1);
                    body = body.Substring(close + 1).Trim();
                }
            }
            promptKeyCap.SetActive(key != null);
            // text is only assigned when it differs, so an unchanged prompt isn't reassigned every
            // frame.
            if (key != null && promptKey.text != key) promptKey.text = key;
            if (promptLabel.text != body) promptLabel.text = body;
            if (!promptPill.gameObject.activeSelf) promptPill.gameObject.SetActive(true);
        }

        void UpdateMoney(PlayerInteractor me)
        {
            // the economy is looked up every frame; when it differs from the one held, the handler
            // moves to the new one and its current balance becomes the baseline, so switching
            // players doesn't show as a gain or loss.
            PlayerEconomy e = me.GetComponent<PlayerEconomy>();
            if (e != economy)
            {
                if (economy != null) economy.MoneyChanged -= OnMoney;
                economy = e;
                lastMoney = e != null ? e.Money : int.MinValue;
                if (economy != null) economy.MoneyChanged += OnMoney;
            }

            // fade out a few seconds after the last change
            float age = Time.unscaledTime - moneyShownAt;
            // fades in over 0.25 s, holds until 3.2 s, then fades out by 3.8 s; at 3.5 s alpha is
            // 0.5.
            float want = age < 0.25f ? age / 0.25f
                       : age < 3.2f ? 1f
                       : Mathf.Clamp01(1f - (age - 3.2f) / 0.6f);
            moneyGroup.alpha = want;
            // slides in from just above the edge when it opens
            moneyPill.anchoredPosition = new Vector2(-28f,
                -28f + (1f - Mathf.Clamp01(age / 0.25f)) * 14f);
        }

        /// <summary>
        /// records the change as a delta against lastMoney and restarts the pill's fade; for
        /// example 120 then 95 shows a coral "-$25" beside "$95". The first reading and repeats of
        /// the same value only update the baseline.
        /// </summary>
        void OnMoney(int value)
        {
            if (lastMoney == int.MinValue || value == lastMoney)
            {
                lastMoney = value;
                return;
            }
            int delta = value - lastMoney;
            lastMoney = value;

            // the baseline is updated before this check, so a change heard before Build isn't
            // replayed later.
            if (root == null) return;
            // N0 formats with the current culture's group separators and no decimals.
            moneyDelta.text = (delta > 0 ? "+$" : "-$") + Mathf.Abs(delta).ToString("N0");
            moneyDelta.color = delta > 0 ? UiTheme.Teal : UiTheme.Coral;
            moneyTotal.text = "$" + value.ToString("N0");
            moneyShownAt = Time.unscaledTime;
        }

        // ---------------------------------------------------- toasts

        void OnNotice(string message)
        {
            // notices before Build or with no text are dropped.
            if (root == null || string.IsNullOrEmpty(message)) return;

            RectTransform card = Pill(toastColumn, "Toast", UiTheme.CreamGlass, 18);
            Row(card, 20, 12, 12f);

            RectTransform spine = UiFactory.NewRect("Accent", card);
            UiTheme.Round(spine.gameObject.AddComponent<Image>(), UiTheme.Sunset, 4);
            LayoutElement le = spine.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = 6f;
            le.minHeight = 26f;

            Text label = Label(card, message, 22, UiTheme.Ink);
            // toasts wrap instead of overflowing, and the label's width is capped at 640 so long
            // messages break onto more lines.
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            LayoutElement tl = label.gameObject.AddComponent<LayoutElement>();
            tl.preferredWidth = Mathf.Min(640f, label.preferredWidth + 2f);

            CanvasGroup cg = card.gameObject.AddComponent<CanvasGroup>();
            // the card starts transparent; UpdateToasts fades it in.
            cg.alpha = 0f;
            card.SetAsFirstSibling();      // newest on top, like a notification stack

            toasts.Add((card, cg, Time.unscaledTime));
            // at most three cards are kept; because the list is oldest first, the oldest cards are
            // destroyed first.
            while (toasts.Count > 3)
            {
                Destroy(toasts[0].rect.gameObject);
                toasts.RemoveAt(0);
            }
        }

        void UpdateToasts()
        {
            // walks backwards so RemoveAt doesn't skip the next card; a card destroyed elsewhere
            // compares equal to null and is just dropped.
            for (int i = toasts.Count - 1; i >= 0; i--)
            {
                var (rect, group, born) = toasts[i];
                if (rect == null) { toasts.RemoveAt(i); continue; }

                float age = Time.unscaledTime - born;
                if (age > ToastLife)
                {
                    Destroy(rect.gameObject);
                    toasts.RemoveAt(i);
                    continue;
                }
                // in over a fifth of a second, out over the last six tenths
                group.alpha = age < 0.2f ? age / 0.2f
                            : age > ToastLife - 0.6f ? (ToastLife - age) / 0.6f
                            : 1f;
            }
        }

        // ---------------------------------------------------- dealer

        void UpdateDealer(PlayerInteractor me, bool modal)
        {
            // the chip shows only when nothing is modal, a dealer exists and is available, and he
            // is at least 6 m away on the flat.
            Dealer.DealerNpc dealer = Dealer.DealerNpc.Instance;
            bool want = !modal && dealer != null && dealer.IsAvailable;
            if (!want)
            {
                if (dealerChip.gameObject.activeSelf) dealerChip.gameObject.SetActive(false);
                return;
            }

            Vector3 to = dealer.transform.position - me.transform.position;
            // height is ignored so the distance and the arrow describe direction on the ground.
            to.y = 0f;
            float dist = to.magnitude;
            // close enough to see him - the chip would be naming what's in
            // front of you, which is worse than quiet
            if (dist < 6f)
            {
                if (dealerChip.gameObject.activeSelf) dealerChip.gameObject.SetActive(false);
                return;
            }
            if (!dealerChip.gameObject.activeSelf) dealerChip.gameObject.SetActive(true);

            // falls back to the player's own facing if there is no main camera.
            Vector3 fwd = Camera.main != null ? Camera.main.transform.forward : me.transform.forward;
            fwd.y = 0f;
            // SignedAngle around world up is positive when the dealer is clockwise from the view
            // seen from above; negating it turns the arrow the same way on screen, so a dealer 90
            // degrees to the right gives a -90 degree z rotation.
            float ang = Vector3.SignedAngle(fwd, to, Vector3.up);
            dealerArrow.localRotation = Quaternion.Euler(0f, 0f, -ang);

            // the name is bold, the distance is rounded to whole metres and the meeting place is
            // shown in the soft colour.
            string line = $"<b>{dealer.DealerName}</b>  {dist:0} m  <color={UiTheme.HexSoft}>{dealer.MeetPlace}</color>";
            if (dealerText.text != line) dealerText.text = line;
        }

        // ---------------------------------------------------- stone

        void UpdateStoned(bool modal)
        {
            // the card shows once Felt passes 0.05; its alpha then ramps from 0 to 1 between 0.05
            // and 0.13.
            PlayerHighEffect eff = PlayerHighEffect.Local;
            bool show = eff != null && !modal && eff.Felt > 0.05f;
            if (!show)
            {
                if (stonedCard.gameObject.activeSelf) stonedCard.gameObject.SetActive(false);
                return;
            }
            if (!stonedCard.gameObject.activeSelf) stonedCard.gameObject.SetActive(true);

            float felt = eff.Felt;
            PlayerStoned st = eff.Stoned;
            bool greened = st != null && st.GreenedOut;

            stonedStage.text = PlayerStoned.StageName(felt);
            // without a stoned component the tolerance reads "low".
            stonedTol.text = "tolerance " + (st != null ? PlayerStoned.ToleranceName(st.Tolerance) : "low");
            // the bar is full at a Felt of 1.05, so 0.525 fills half of it.
            stonedFill.anchorMax = new Vector2(Mathf.Clamp01(felt / 1.05f), 1f);

            // the leaf breathes, and leans with it
            float breathe = 1f + Mathf.Sin(Time.unscaledTime * 1.6f) * 0.05f * Mathf.Clamp01(felt);
            stonedLeaf.rectTransform.localScale = new Vector3(breathe, breathe, 1f);
            stonedLeaf.rectTransform.localRotation =
                Quaternion.Euler(0f, 0f, Mathf.Sin(Time.unscaledTime * 0.9f) * 6f * Mathf.Clamp01(felt));
            // greened out swaps the leaf to a fixed dull green.
            stonedLeaf.color = greened ? new Color(0.55f, 0.62f, 0.45f) : UiTheme.Leaf;

            stonedGroup.alpha = Mathf.Clamp01((felt - 0.05f) / 0.08f);
        }

        // ---------------------------------------------------- smoking

        void UpdateSmoke(bool modal)
        {
            // picks one line for the bottom pill: smoking while holding comes first, then the bike
            // reminder; with neither the pill hides.
            PlayerSmoking smoking = PlayerSmoking.Local;
            bool riding = Bikes.PlayerBikeRider.LocalRiding;

            // a rising edge of riding restarts the 7 second reminder timer.
            if (riding && !wasRiding) rodeAt = Time.unscaledTime;
            wasRiding = riding;

            string line = null;
            // -1 means this line has no progress bar.
            float holdFill = -1f;

            if (!modal && smoking != null && smoking.Holding)
            {
                if (smoking.Drawing)
                {
                    // the bar fills over four seconds of pulling
                    float d = smoking.DrawSeconds;
                    // the pull tip steps with draw time; at 2.0 s it reads "a big hit" and the bar
                    // is half full.
                    string tip = d < 0.8f ? "a little toke"
                               : d < 1.8f ? "a nice pull"
                               : d < 2.6f ? "a big hit"
                               : "<color=#d9506a>careful...</color>";
                    line = "<b>Pulling</b> - " + tip + "   <color=#7a6660>let go of H to blow it out</color>";
                    holdFill = Mathf.Clamp01(d / 4f);
                }
                else
                {
                    string name = Economy.JointId.Label(smoking.HeldStrain, false);
                    // a friend in reach is the thing worth saying between pulls
                    Avatar.PlayerAvatar friend = smoking.PullsTaken >= 2 ? smoking.NearbyFriend() : null;
                    line = friend != null
                        ? "<color=#1f8a83><b>Puff, puff, pass!</b></color>  look at " + friend.PlayerName + " and press G"
                        : "<b>" + name + "</b>   <color=#7a6660>hold H to pull  -  G pass  -  I put it out</color>";
                    // between pulls the bar shows HeldLeft clamped to 0..1.
                    holdFill = Mathf.Clamp01(smoking.HeldLeft);
                }
            }
            else if (!modal && riding && Time.unscaledTime - rodeAt < 7f)
            {
                line = "<b>On the bike</b>   <color=#7a6660>W pedal  -  S brake  -  Shift faster  -  click bell  -  E get off</color>";
            }

            if (line == null)
            {
                if (smokePill.gameObject.activeSelf) smokePill.gameObject.SetActive(false);
                return;
            }
            if (!smokePill.gameObject.activeSelf) smokePill.gameObject.SetActive(true);
            if (smokeText.text != line) smokeText.text = line;

            // the track is hidden with no bar; the pill is at least 420 wide or the text width
            // plus 48, and 60 tall with a bar or 44 without.
            bool hasBar = holdFill >= 0f;
            smokeFill.parent.gameObject.SetActive(hasBar);
            if (hasBar) smokeFill.anchorMax = new Vector2(holdFill, 1f);
            smokePill.sizeDelta = new Vector2(Mathf.Max(420f, smokeText.preferredWidth + 48f),
                                              hasBar ? 60f : 44f);
            // the label rides above the bar rather than being cut off by it
            smokeText.rectTransform.anchoredPosition = new Vector2(0f, hasBar ? -6f : -8f);
        }
    }
}
