/*
 * Shows a modal list of buttons on the shared overlay and reports the picked row's index through a
 * callback. Show creates the single instance lazily and rebuilds the whole panel on every call,
 * destroying any previous one. An optional money getter is polled each frame to refresh a balance
 * label. The menu closes through its close button, UiFocus, the static Close, or automatically
 * when the local player disappears; picking a row does not close it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using WeedGame.Player;

namespace WeedGame.UI
{
    /// <summary>
    /// A simple picker panel rendered in screen space, for menus that are just a list of
    /// options.
    ///
    /// Callers must check <see cref="IsOpen"/> before treating Esc as their own: the picker
    /// registers with UiFocus, so pressing Esc closes it without the caller ever hearing about
    /// it, and it must not also pop the whole dialog behind it.
    /// </summary>
    public class ListMenuUI : MonoBehaviour
    {
        /// <summary>
        /// A row's right text is drawn right-aligned on the button, and hint becomes a smaller grey
        /// second line. A row with enabled false is still shown but its button is not interactable.
        /// </summary>
        public struct Row
        {
            public string label;
            public string right;
            public string hint;
            public bool enabled;
            /// <summary>A look-at icon for the row, when the menu has one to show.</summary>
            public Texture icon;
        }

        static ListMenuUI instance;

        GameObject root;
        bool open;

        public static bool IsOpen => instance != null && instance.open;

        /// <summary>
        /// Calling Show while already open replaces the current panel with the new rows and
        /// callback.
        /// </summary>
        public static void Show(string title, string subtitle, Row[] rows, Action<int> onPick, Func<int> moneyGetter = null)
        {
            if (instance == null)
                instance = new GameObject("ListMenuUI").AddComponent<ListMenuUI>();
            instance.Build(title, subtitle, rows, onPick, moneyGetter);
        }

        public static void Close()
        {
            if (instance != null) instance.CloseInternal();
        }

        void Update()
        {
            // The getter is re-polled every frame, so the balance follows purchases made through
            // onPick without a rebuild.
            if (open && money != null && moneyText != null) moneyText.text = "$" + money();
            // Losing the local player closes the menu.
            if (open && PlayerInteractor.Local == null) CloseInternal();
        }

        Func<int> money;
        Text moneyText;

        void Build(string title, string subtitle, Row[] rows, Action<int> onPick, Func<int> moneyGetter)
        {
            if (root != null) Destroy(root);
            money = moneyGetter;

            var canvas = UiFactory.NewRect("ListMenu", UiFactory.Overlay.transform);
            root = canvas.gameObject;
            UiFactory.Stretch(canvas);
            root.AddComponent<Image>().color = UiTheme.Scrim;

            var card = UiFactory.MakePanel(canvas, "Card", UiFactory.PanelColor);
            // Card height is a fixed 190 plus 78 per row, which is the 68-high button plus the 10
            // stack spacing. For example, 3 rows give 424.
            var height = 190f + rows.Length * 78f;
            UiFactory.Place(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760, height));
            UiFactory.VerticalStack(card.rectTransform, 10f, 24);

            var head = UiFactory.MakeLabel(card.transform, title, 40);
            head.color = UiFactory.AccentColor;
            UiFactory.Fixed(head, 54);

            if (!string.IsNullOrEmpty(subtitle))
            {
                var sub = UiFactory.MakeLabel(card.transform, subtitle, 22);
                sub.color = UiTheme.InkSoft;
                UiFactory.Fixed(sub, 30);
            }

            for (var i = 0; i < rows.Length; i++)
            {
                // The index is copied inside the loop so each button's lambda reports its own row,
                // not the loop's final value.
                var captured = i;
                var row = rows[i];
                var button = UiFactory.MakeButton(card.transform, "", () =>
                {
                    Audio.GameAudio.Play("click", 0.6f);
                    // onPick may be null. The menu stays open after a pick, so the caller must
                    // close it or call Show again.
                    onPick?.Invoke(captured);
                }, new Vector2(0, 68));
                UiFactory.Fixed(button, 68);
                button.interactable = row.enabled;

                var label = button.GetComponentInChildren<Text>();
                label.text = row.label + (string.IsNullOrEmpty(row.hint) ? "" : $"\n<size=18><color=#7a6660>{row.hint}</color></size>");
                label.supportRichText = true;
                label.alignment = TextAnchor.MiddleLeft;
                label.fontSize = 28;
                // With an icon, the label starts at 86, clearing the 64-wide icon placed 10 in
                // from the left; without one it starts at 24.
                label.rectTransform.offsetMin = new Vector2(row.icon != null ? 86 : 24, 0);

                // the row's look-at icon, to the left of the label
                if (row.icon != null)
                {
                    var thumb = UiFactory.MakeRaw(button.transform, row.icon);
                    UiFactory.Place(thumb.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(10, 0), new Vector2(64, 64));
                }

                var right = UiFactory.MakeLabel(button.transform, row.right, 30);
                right.alignment = TextAnchor.MiddleRight;
                right.color = UiTheme.SunsetInk;
                UiFactory.Stretch(right.rectTransform);
                right.rectTransform.offsetMax = new Vector2(-24, 0);
            }

            // Without a getter, the label is empty but still takes its 34-high slot in the stack.
            moneyText = UiFactory.MakeLabel(card.transform, money != null ? "$" + money() : "", 28);
            moneyText.alignment = TextAnchor.MiddleRight;
            moneyText.color = UiTheme.Teal;
            UiFactory.Fixed(moneyText, 34);

            var close = UiFactory.MakeButton(card.transform, "Close  (Esc)", CloseInternal, new Vector2(0, 56));
            UiFactory.Fixed(close, 56);

            open = true;
            UiFocus.Push(this, CloseInternal);
        }

        void CloseInternal()
        {
            // The guard makes closing idempotent, so the close button, UiFocus, the static Close
            // and the no-player check cannot pop the focus entry twice.
            if (!open) return;
            open = false;
            if (root != null) Destroy(root);
            root = null;
            UiFocus.Pop(this);
        }
    }
}
