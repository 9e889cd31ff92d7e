/*
 * A single shared panel, created on the first Show, lets the player pick one strain or two for a
 * half-and-half mix, plus a rolling style. It reports the choice to a caller-supplied callback
 * only when the player confirms. Open sets up the selection from the inventory and the saved
 * style. Pick, ToggleMix and SetStyle each change mix, selA, selB or style and then call Rebuild,
 * which redraws the list and refreshes the summary and 3D preview. The gramsFor delegate gives the
 * cost of a joint for each style, and a mix takes half that amount from each of the two stacks.
 * Close and Confirm both hide the panel and pop the UiFocus entry that Open pushed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Player;
using WeedGame.Audio;

namespace WeedGame.UI
{
    /// <summary>Choose strain(s) and a rolling style. Default is a single strain;
    /// "M" or the mix button switches to mixing two half-and-half. Ask-before-roll:
    /// the joint is only spent when this panel's Roll button is pressed.</summary>
    public class StrainPickerUI : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by Show and reused afterwards, so IsOpen is false until the first Show.
        /// </summary>
        private static StrainPickerUI instance;

        private GameObject root;
        private RectTransform list;
        private RawImage preview;
        private Text title;
        private Text detail;
        private Text uses;
        private Text mixLabel;
        private Button rollButton;
        /// <summary>
        /// Indexed by (int)RollStyle for styles 0 to 2; BuildShell fills it once and Rebuild
        /// recolours it.
        /// </summary>
        private readonly Image[] styleImages = new Image[3];
        private Image mixButtonImage;

        /// <summary>
        /// PlayerPrefs key holding the last chosen style as an int; SetStyle writes it and Open
        /// reads it back.
        /// </summary>
        private const string StylePref = "weedgame.rollstyle";

        private PlayerInventory inventory;
        private Func<RollStyle, float> gramsFor;
        private RollStyle style;
        private Action<string, string, RollStyle> onRoll;
        private bool mix;
        /// <summary>
        /// selA is the solo pick or the first half of a mix; selB counts only while mix is on; null
        /// means nothing is picked.
        /// </summary>
        private string selA, selB;
        private bool open;
        /// <summary>
        /// Update ignores keys during the frame the panel opened, so a key handled in that same
        /// frame does not also act on the panel.
        /// </summary>
        private int openedFrame;
        /// <summary>
        /// Blend id currently in the preview; ShowPreview skips rebuilding the model when it is
        /// unchanged, and Open resets it to null to force a redraw.
        /// </summary>
        private string previewKey;

        /// <summary>
        /// Cost of one joint in the current style, falling back to 1 g when no delegate was given.
        /// </summary>
        private float grams => gramsFor != null ? gramsFor(style) : 1f;

        public static bool IsOpen => instance != null && instance.open;

        /// <summary>Same-strain options: one stack with enough for the whole joint.</summary>
        public static List<string> SoloOptions(PlayerInventory inv, float gramsPerJoint)
        {
            // One entry per stack, in inventory order; the 0.001 slack lets 0.9995 g count for a 1
            // g joint.
            var result = new List<string>();
            foreach (var s in inv.stacks)
                if (s.grams >= gramsPerJoint - 0.001f && StrainDatabase.Exists(s.strainId))
                    result.Add(s.strainId);
            return result;
        }

        /// <summary>Mixable options: half the joint each.</summary>
        public static List<string> MixOptions(PlayerInventory inv, float gramsPerJoint)
        {
            // Same as SoloOptions but with half the cost: for a 1 g joint, a 0.5 g stack passes
            // because the threshold is 0.499.
            var result = new List<string>();
            foreach (var s in inv.stacks)
                if (s.grams >= gramsPerJoint * 0.5f - 0.001f && StrainDatabase.Exists(s.strainId))
                    result.Add(s.strainId);
            return result;
        }

        public static void Show(PlayerInventory inv, Func<RollStyle, float> gramsFor,
                                Action<string, string, RollStyle> onRoll)
        {
            if (instance == null)
                instance = new GameObject("StrainPickerUI").AddComponent<StrainPickerUI>();
            instance.Open(inv, gramsFor, onRoll);
        }

        // -- flow ------------------------------------------------------------

        private void Open(PlayerInventory inv, Func<RollStyle, float> costFor,
                          Action<string, string, RollStyle> callback)
        {
            inventory = inv;
            gramsFor = costFor;
            onRoll = callback;
            // Clamp keeps a stored value outside 0 to 2 from becoming an undefined RollStyle.
            style = (RollStyle)Mathf.Clamp(PlayerPrefs.GetInt(StylePref, (int)RollStyle.Classic), 0, 2);
            // If the remembered style won't fit, drop back to Pinner.
            if (!inv.CanRoll(grams))
                style = RollStyle.Pinner;

            // Each open starts a fresh selection; nothing carries over from the last session.
            mix = false;
            selA = selB = null;
            // Uses grams after any Pinner fallback, so the options match the style actually in
            // force.
            var solo = SoloOptions(inv, grams);
            if (solo.Count > 0)
                selA = BiggestStack(solo);           // default = your most plentiful weed
            else
            {
                // Nothing big enough on its own - offer a half-and-half.
                var halves = MixOptions(inv, grams);
                // Mix is switched on even when halves is empty; selA then stays null and Valid
                // keeps Roll disabled.
                mix = true;
                // The two halves are taken in inventory order, not by stack size.
                if (halves.Count > 0) selA = halves[0];
                if (halves.Count > 1) selB = halves[1];
            }

            // The UI hierarchy is built only on the first open and reused after that.
            if (root == null) BuildShell();
            root.SetActive(true);
            open = true;
            openedFrame = Time.frameCount;
            previewKey = null;
            // Registers Close with UiFocus; Close pops the entry again.
            UiFocus.Push(this, Close);
            Rebuild();
            GameAudio.Play("pickup", 0.4f);
        }

        /// <summary>
        /// Ties keep the earlier strain; the list must not be empty because strains[0] is read
        /// first, and each caller checks Count before calling.
        /// </summary>
        private string BiggestStack(List<string> strains)
        {
            string best = strains[0];
            foreach (var s in strains)
                if (inventory.GramsOf(s) > inventory.GramsOf(best)) best = s;
            return best;
        }

        private void Close()
        {
            // The guard makes Close safe to call twice, so the UiFocus pop and the preview hide
            // happen once.
            if (!open) return;
            open = false;
            if (root != null) root.SetActive(false);
            PreviewStage.Instance.Hide();
            UiFocus.Pop(this);
        }

        private void Update()
        {
            if (!open) return;
            // Closes the panel when the local player or the inventory has gone away.
            if (PlayerInteractor.Local == null || inventory == null) { Close(); return; }
            var kb = Keyboard.current;
            if (kb == null || Time.frameCount == openedFrame) return;

            // Handles at most one action per frame, checking in order: confirm, mix toggle, then
            // styles 1 to 3.
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame ||
                kb.eKey.wasPressedThisFrame) { Confirm(); return; }
            if (kb.mKey.wasPressedThisFrame) { ToggleMix(); return; }
            if (kb.digit1Key.wasPressedThisFrame) { SetStyle(RollStyle.Classic); return; }
            if (kb.digit2Key.wasPressedThisFrame) { SetStyle(RollStyle.Pinner); return; }
            if (kb.digit3Key.wasPressedThisFrame) SetStyle(RollStyle.Party);
        }

        // -- ui --------------------------------------------------------------

        private void BuildShell()
        {
            // Builds the static layout once: a full-screen scrim, a centred 1240x780 card, a
            // header, the strain list on the left, the preview and summary on the right, and
            // buttons along the bottom.
            var rect = UiFactory.NewRect("StrainPicker", UiFactory.Overlay.transform);
            root = rect.gameObject; UiFactory.Stretch(rect);
            root.AddComponent<Image>().color = UiTheme.Scrim;

            var card = UiFactory.MakePanel(rect, "Card", UiFactory.PanelColor);
            UiFactory.Place(card.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero,
                            new Vector2(1240, 780));

            UiFactory.Place(UiFactory.MakeLabel(card.transform, "What are we rolling?", 40, TextAnchor.MiddleLeft, UiFactory.AccentColor).rectTransform,
                            new Vector2(0, 1), new Vector2(0, 1), new Vector2(32, -18), new Vector2(700, 54));
            UiFactory.Place(UiFactory.MakeLabel(card.transform,
                            "Pick a strain - or mix two, half and half  [M].  Then a style  [1] [2] [3].",
                            22, TextAnchor.MiddleLeft, UiTheme.InkSoft)
                .rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(32, -70), new Vector2(700, 30));

            var mixButton = UiFactory.MakeButton(card.transform, "", new UnityEngine.Events.UnityAction(ToggleMix), new Vector2(330, 52));
            UiFactory.Place(mixButton.transform as RectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-32, -26),
                            new Vector2(330, 52));
            mixButtonImage = mixButton.GetComponent<Image>();
            mixLabel = mixButton.GetComponentInChildren<Text>();
            mixLabel.fontSize = 22;

            // Left: strain list.
            var scrollObj = UiFactory.MakeScroll(card.transform, out list, 8f, 10);
            // Stretches the list vertically along the card's left edge, 110 px above the bottom
            // buttons and 116 px below the header, 680 px wide.
            var lr = scrollObj.transform as RectTransform;
            lr.anchorMin = new Vector2(0, 0); lr.anchorMax = new Vector2(0, 1);
            lr.pivot = new Vector2(0, 0.5f);
            lr.offsetMin = new Vector2(32, 110);
            lr.offsetMax = new Vector2(712, -116);

            // Right: preview + summary.
            var stage = UiFactory.MakePanel(card.transform, "PreviewBg", UiTheme.SandDeep);
            UiFactory.Place(stage.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-32, -116),
                            new Vector2(460, 360));
            preview = UiFactory.MakeRaw(stage.transform, PreviewStage.Instance.Texture);
            UiFactory.Stretch(preview.rectTransform);
            // Shows only the middle 80% of the render texture's height, trimming 10% from the top
            // and the bottom.
            preview.uvRect = new Rect(0f, 0.1f, 1f, 0.8f);

            title = UiFactory.MakeLabel(card.transform, "", 30, TextAnchor.UpperLeft, UiTheme.Ink);
            UiFactory.Place(title.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-32, -490),
                            new Vector2(460, 40));
            detail = UiFactory.MakeLabel(card.transform, "", 20, TextAnchor.UpperLeft, UiTheme.InkSoft);
            detail.supportRichText = true;
            UiFactory.Place(detail.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-32, -532),
                            new Vector2(460, 80));
            uses = UiFactory.MakeLabel(card.transform, "", 21, TextAnchor.UpperLeft, UiTheme.SunsetInk);
            uses.supportRichText = true;
            UiFactory.Place(uses.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-32, -610),
                            new Vector2(460, 56));

            rollButton = UiFactory.MakeButton(card.transform, "Roll it   [Enter]", new UnityEngine.Events.UnityAction(Confirm), new Vector2(300, 64));
            UiFactory.Place(rollButton.transform as RectTransform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-32, 30),
                            new Vector2(300, 64));
            var cancel = UiFactory.MakeButton(card.transform, "Cancel  (Esc)", new UnityEngine.Events.UnityAction(Close), new Vector2(200, 64));
            UiFactory.Place(cancel.transform as RectTransform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-348, 30),
                            new Vector2(200, 64));
            cancel.GetComponent<Image>().color = UiTheme.Sand;

            // Bottom-left: style chooser, [1] [2] [3].
            for (int i = 0; i < 3; i++)
            {
                // Copied inside the loop so each button's lambda captures its own style rather
                // than the shared loop variable.
                var rs = (RollStyle)i;
                var styleButton = UiFactory.MakeButton(card.transform, (i + 1) + "  " + JointCraft.StyleNames[i],
                                         new UnityEngine.Events.UnityAction(() => SetStyle(rs)), new Vector2(206, 64));
                UiFactory.Place(styleButton.transform as RectTransform, new Vector2(0, 0), new Vector2(0, 0),
                                new Vector2(32 + i * 216, 30), new Vector2(206, 64));
                styleButton.GetComponentInChildren<Text>().fontSize = 21;
                styleImages[i] = styleButton.GetComponent<Image>();
            }

            // Kept hidden until Open activates it.
            root.SetActive(false);
        }

        private void Rebuild()
        {
            // Every row is thrown away and recreated on each change, so rows never hold stale
            // state.
            for (int i = list.childCount - 1; i >= 0; i--) Destroy(list.GetChild(i).gameObject);

            mixLabel.text = mix ? "Mixing two strains  (on)" : "Mix two strains  (off)";
            for (int i = 0; i < 3; i++)
            {
                // The selected style is teal even if it is unaffordable; the others are sand when
                // they fit and RowOff when they do not.
                bool fits = inventory.CanRoll(gramsFor != null ? gramsFor((RollStyle)i) : 1f);
                styleImages[i].color = (int)style == i ? UiTheme.Teal : (fits ? UiTheme.Sand : UiTheme.RowOff);
            }
            mixButtonImage.color = mix ? UiTheme.Sunset : UiTheme.Sand;

            // Required grams per row: with a 1 g style, solo needs 1 g and a mix needs 0.5 g from
            // each strain.
            float need = mix ? grams * 0.5f : grams;
            foreach (var s in inventory.stacks)
            {
                // Skips empty stacks and ids the strain database doesn't know.
                if (s.grams <= 0.001f || !StrainDatabase.Exists(s.strainId)) continue;
                string id = s.strainId;
                var def = StrainDatabase.Get(id);
                bool has = s.grams >= need - 0.001f;
                // pickedB requires mix, so a leftover selB is never highlighted in solo mode.
                bool picked = id == selA, pickedB = mix && id == selB;

                var button = UiFactory.MakeButton(list, "", new UnityEngine.Events.UnityAction(() => Pick(id)), new Vector2(0, 96));
                UiFactory.Fixed(button, 96f);
                // Rows short of the requirement are disabled, so Pick only ever receives strains
                // that can cover their share.
                button.interactable = has;
                // Picked rows get tint strength 0.42 × 0.55 ≈ 0.23; the others get 0.14 × 0.55 =
                // 0.077.
                var tint = UiTheme.RowTint(def.tintColor, (picked || pickedB ? 0.42f : 0.14f) * 0.55f);
                button.GetComponent<Image>().color = has ? tint : UiTheme.RowOff;

                var bud = UiFactory.MakeRaw(button.transform, ItemIcons.Bud(id));
                UiFactory.Place(bud.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(8, 0),
                                new Vector2(84, 84));
                if (!has) bud.color = new Color(1, 1, 1, 0.35f);

                var text = button.GetComponentInChildren<Text>();
                text.supportRichText = true;
                text.alignment = TextAnchor.MiddleLeft;
                text.fontSize = 26;
                // First line is the strain id; the second, smaller line shows its kind and high
                // length in whole seconds.
                text.text = string.Format("{0}\n<size=17><color=#7a6660>{1}  -  {2:0}s high</color></size>",
                                          id, def.kind, def.highDuration);
                // The 106 px left inset clears the 84 px bud icon placed at x = 8.
                text.rectTransform.offsetMin = new Vector2(106, 0);
                if (!has) text.color = UiTheme.InkSoft;

                // Shows at most one decimal: 3.0 g appears as "3 g" and 2.5 g as "2.5 g".
                string status = string.Format("{0:0.#} g", s.grams);
                // Mix rows are labelled 1st or 2nd, solo picks "selected", and disabled rows "not
                // enough".
                if (picked || pickedB) status = (mix ? (picked ? "1st  " : "2nd  ") : "selected  ") + status;
                else if (!has) status = "not enough  " + status;
                var right = UiFactory.MakeLabel(button.transform, status, 24, TextAnchor.MiddleRight,
                                                picked || pickedB ? UiTheme.SunsetInk : UiTheme.Ink);
                UiFactory.Stretch(right.rectTransform);
                right.rectTransform.offsetMax = new Vector2(-18, 0);
            }

            UpdateSummary();
        }

        private void Pick(string id)
        {
            GameAudio.Play("click", 0.5f);
            // In mix mode, clicking the first pick promotes the second: with selA = X and selB =
            // Y, clicking X leaves selA = Y and selB = null.
            if (!mix)
            {
                selA = id;                          // solo: single pick
            }
            else if (id == selA)
            {
                selA = selB; selB = null;           // un-pick the first
            }
            else if (id == selB)
            {
                selB = null;
            }
            else if (selA == null)
            {
                // Fills the first slot when it is empty; once both slots are taken, a new click
                // replaces only selB.
                selA = id;
            }
            else
            {
                selB = id;                          // fill the second half
            }
            Rebuild();
        }

        private void ToggleMix()
        {
            mix = !mix;
            GameAudio.Play("click", 0.5f);
            if (!mix)
            {
                selB = null;
                // Leaving mix keeps selA if it can cover a whole joint alone; otherwise it moves
                // to the biggest solo stack, or null if no stack is big enough.
                if (selA != null && inventory.GramsOf(selA) < grams - 0.001f)
                {
                    var solo = SoloOptions(inventory, grams);      // too small to roll alone - re-offer
                    selA = solo.Count > 0 ? BiggestStack(solo) : null;
                }
            }
            else if (selB == null)
            {
                // Pre-fills selB with the first mixable strain in inventory order that differs
                // from selA.
                foreach (var id in MixOptions(inventory, grams))   // pre-fill a distinct second strain
                    if (id != selA) { selB = id; break; }
            }
            Rebuild();
        }

        private void SetStyle(RollStyle s)
        {
            // Re-selecting the current style does nothing: no sound, no preference write, no
            // redraw.
            if (style == s) return;
            style = s;
            // Saved immediately, so the style is remembered even if the panel is cancelled.
            PlayerPrefs.SetInt(StylePref, (int)s);
            GameAudio.Play("click", 0.5f);
            // The new style may not fit the current pick - re-default to a strain it will take.
            if (!mix && selA != null && inventory.GramsOf(selA) < grams - 0.001f)
            {
                // If no stack fits the new style, selA stays as it is and Valid disables Roll; mix
                // selections are never changed here.
                var solo = SoloOptions(inventory, grams);
                if (solo.Count > 0) selA = BiggestStack(solo);
            }
            Rebuild();
        }

        /// <summary>
        /// Solo passes null as the second strain to the same inventory check a mix uses.
        /// </summary>
        private bool Valid => selA != null &&
                              (mix ? selB != null && inventory.CanRoll(selA, selB, grams)
                                   : inventory.CanRoll(selA, null, grams));

        private void UpdateSummary()
        {
            rollButton.interactable = Valid;
            if (selA == null)
            {
                title.text = "Pick a strain";
                detail.text = string.Empty;
                uses.text = string.Empty;
                ShowPreview(null);
                return;
            }

            // A mix uses the combined id from JointId.Make, which is then looked up in
            // StrainDatabase like a single strain id.
            string blend = mix && selB != null ? JointId.Make(selA, selB) : selA;
            var def = StrainDatabase.Get(blend);
            title.text = JointId.Label(blend, true);
            detail.text = string.Format("{0}  -  about {1:0}s high\n<color=#7a6660>{2}</color>",
                                        def.kind, def.highDuration, def.description);
            if (mix && selB == null)
                uses.text = "Pick a second strain to mix in.";
            else if (mix)
                uses.text = string.Format("{0}: uses {1:0.##} g of {2}\nand {3:0.##} g of {4}.",
                                          JointCraft.StyleNames[(int)style], grams * 0.5f, selA, grams * 0.5f, selB);
            else
                uses.text = string.Format("{0}: uses {1:0.##} g of {2}\n<color=#7a6660>{3}</color>",
                                          JointCraft.StyleNames[(int)style], grams, selA, JointCraft.StyleBlurbs[(int)style]);
            // The shortage warning appears only for a complete selection: solo, or a mix with both
            // strains picked.
            if (!Valid && (!mix || selB != null))
                uses.text += "\n<color=#d9506a>Not enough for this style.</color>";

            ShowPreview(blend);
        }

        private void ShowPreview(string blend)
        {
            // Skips rebuilding the display model when the blend has not changed since the last
            // call.
            if (blend == previewKey) return;
            previewKey = blend;
            if (blend == null) { PreviewStage.Instance.Hide(); preview.enabled = false; return; }
            var joint = WeedModels.BuildDisplay(blend);
            // Scales the display model up ninefold for the preview stage.
            joint.transform.localScale = Vector3.one * 9f;
            PreviewStage.Instance.ShowModel(joint);
            preview.texture = PreviewStage.Instance.Texture;
            preview.enabled = true;
        }

        private void Confirm()
        {
            if (!open || !Valid) return;
            // The selection and callback are copied before Close, because the callback may call
            // Show again, and Open would overwrite these fields.
            var a = selA; var b = mix ? selB : null; var s = style;
            var cb = onRoll;
            Close();
            GameAudio.Play("pop", 0.5f);
            // b is null for a solo roll; the callback runs after the panel has closed.
            cb?.Invoke(a, b, s);
        }
    }
}
