using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using WeedGame.Avatar;
using WeedGame.Player;

namespace WeedGame.UI
{
    /// <summary>Text chat: a HUD log plus a small input field. Enter/T opens input, Enter sends, Escape cancels.</summary>
    public class ChatUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared only by the same object in OnDestroy, so a second ChatUI being
        /// destroyed cannot null out the live one.
        /// </summary>
        private static ChatUI instance;
        private Text log;
        private InputField input;
        private bool isOpen;
        /// <summary>
        /// Opening with T puts the T keystroke into the field on the same frame, so the field is
        /// cleared one frame later.
        /// </summary>
        private bool clearNextFrame;

        private struct Line
        {
            public string text;
            public float time;
        }

        private const int MaxLines = 40;
        private const float ShowSeconds = 14f;
        /// <summary>
        /// Static, so lines outlive the ChatUI object and Post works before it exists; capped at
        /// MaxLines by dropping the oldest.
        /// </summary>
        private static readonly System.Collections.Generic.List<Line> lines = new System.Collections.Generic.List<Line>();

        /// <summary>Back to a blank slate when the runtime starts. The chat log is a static list, so it is cleared here
        /// before the chat object is created, and a new run never shows lines left over from the last one.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Bootstrap()
        {
            lines.Clear();
            if (FindAnyObjectByType<ChatUI>() != null) return;
            DontDestroyOnLoad(new GameObject("ChatUI").AddComponent<ChatUI>().gameObject);
        }

        /// <summary>
        /// An empty sender makes a system line in one colour; fromLocal only picks the sender's
        /// colour and silences the ping.
        /// </summary>
        public static void Post(string sender, string message, bool fromLocal)
        {
            string line = string.IsNullOrEmpty(sender)
                ? "<color=#a8ecd9>" + message + "</color>"
                : "<color=#" + (fromLocal ? "ffc98a" : "a8e6f0") + "><b>" + sender + "</b></color>: " + message;
            lines.Add(new Line { text = line, time = Time.time });
            if (lines.Count > MaxLines) lines.RemoveAt(0);
            // Everyone hears an incoming line (a soft ping); your own echo stays quiet.
            if (!fromLocal && !string.IsNullOrEmpty(sender)) WeedGame.Audio.GameAudio.Play("message", 0.5f, 1.0f);
        }

        private void Awake()
        {
            instance = this;
            Build();
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void Build()
        {
            var parent = UiFactory.Overlay.transform;
            log = UiFactory.MakeLabel(parent, string.Empty, 24, TextAnchor.LowerLeft, Color.white);
            log.supportRichText = true;
            log.verticalOverflow = VerticalWrapMode.Overflow;
            UiFactory.Place(log.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 110), new Vector2(760, 330));
            var outline = log.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);

            input = UiFactory.MakeInput(parent, "Say something... (Enter to send)", new Vector2(760, 52));
            UiFactory.Place(input.transform as RectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 50), new Vector2(760, 52));
            input.characterLimit = 140;
            input.gameObject.SetActive(false);
        }

        private void Update()
        {
            // With no local avatar the log is hidden, and an open input is closed so its UiFocus
            // entry is popped too.
            bool alive = PlayerAvatar.Local != null;
            log.gameObject.SetActive(alive);
            if (!alive)
            {
                if (isOpen) Close();
                return;
            }
            HandleKeys();
            RefreshLog();
        }

        private void HandleKeys()
        {
            var kb = Keyboard.current;
            if (kb == null) return;

            if (clearNextFrame) { clearNextFrame = false; input.text = string.Empty; }

            if (!isOpen)
            {
                // T or Enter is ignored while another menu holds focus.
                if (UiFocus.IsOpen) return;
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                    Open(false);
                else if (kb.tKey.wasPressedThisFrame)
                    Open(true);
            }
            else
            {
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) Send();
                // (Escape is already handled by the UI focus stack.)
            }
        }

        private void Open(bool clearTypedKey)
        {
            isOpen = true;
            input.gameObject.SetActive(true);
            input.text = string.Empty;
            input.ActivateInputField();
            input.Select();
            clearNextFrame = clearTypedKey;
            // Escape reaches Close through this focus entry.
            UiFocus.Push(this, Close);
        }

        private void Close()
        {
            // Close is reached from Send, the focus stack and the no-avatar path; the guard keeps
            // UiFocus.Pop to one call.
            if (!isOpen) return;
            isOpen = false;
            input.DeactivateInputField();
            input.gameObject.SetActive(false);
            UiFocus.Pop(this);
        }

        private void Send()
        {
            string msg = input.text.Trim();
            // Closed before the empty check, so Enter on a blank field just dismisses it.
            Close();
            if (msg.Length == 0) return;
            var local = PlayerAvatar.Local;
            if (local != null) local.Say(msg);
        }

        private int lastShownCount = -1;

        // Rebuilds the whole string only when a line is added/expired, the chat is being typed into, or a line is about to age
        // out, instead of every frame for the life of the HUD.
        private void RefreshLog()
        {
            int n = lines.Count;
            if (n == lastShownCount && isOpen == lastShownOpen && !HasFadedLines()) return;
            lastShownCount = n;
            lastShownOpen = isOpen;

            var sb = new System.Text.StringBuilder();
            // Walks newest to oldest, at most 10 lines, inserting at the front so the oldest shown
            // is on top. Open shows the last 10 even when stale; closed stops at the first stale
            // line, since every older line is older still.
            for (int i = n - 1, shown = 0; i >= 0 && shown < 10; i--, shown++)
            {
                bool fresh = Time.time - lines[i].time < ShowSeconds;
                if (!isOpen && !fresh) break;
                if (sb.Length > 0) sb.Insert(0, '\n');
                sb.Insert(0, lines[i].text);
            }
            log.text = sb.ToString();
        }

        private bool HasFadedLines()
        {
            // While the newest line is under 15.1 s old, every 30th frame forces a rebuild so
            // lines drop off near the 14 s mark. At 60 fps that is two rebuilds a second.
            return lines.Count > 0 && Time.time - lines[lines.Count - 1].time < 15.1f && Time.frameCount % 30 == 0;
        }

        private bool lastShownOpen;
    }
}
