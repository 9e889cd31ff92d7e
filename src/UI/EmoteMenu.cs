using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Avatar;
using WeedGame.Interaction;
using WeedGame.Player;

namespace WeedGame.UI
{
    /// <summary>
    /// The emote wheel. N opens a list of the island's expressions; picking one plays the gesture
    /// on your avatar. Wave, dance and cheer show their quick-bind keys in the list. Emotes give
    /// no power, no trading, nothing to exploit; the set is limited and themed.
    /// </summary>
    public class EmoteMenu : MonoBehaviour
    {
        // Menu name, quick-bind key label (empty for none), emote id (matches PlayerAvatar.PlayEmote).
        private static readonly (string, string, int)[] Emotes =
        {
            ("Wave", "Z", 1), ("Dance", "X", 2), ("Cheer", "C", 3), ("Point", "", 4),
            ("Shrug", "", 5), ("Facepalm", "", 6), ("Clap", "", 7), ("Bow", "", 8), ("Flex", "", 10)
        };

        /// <summary>
        /// Runs before the first scene loads; skips creation if one already exists, so there is one
        /// menu per run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<EmoteMenu>() != null) return;
            var go = new GameObject("EmoteMenu");
            go.AddComponent<EmoteMenu>();
            DontDestroyOnLoad(go);
        }

        private void Update()
        {
            // Disabled if the local player isn't up yet, and while any other menu holds the cursor.
            if (PlayerInteractor.Local == null || UiFocus.IsOpen) return;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return;
            // N is only read when a local player exists and no other menu has focus.
            if (kb.nKey.wasPressedThisFrame) Open();
        }

        /// <summary>Opens the emote list. Called by N (Update() above) and by other entry points.</summary>
        public static void Open()
        {
            // Rows are built in table order, so the picked index addresses Emotes directly; the
            // emote id comes from Item3, not the index.
            var rows = new ListMenuUI.Row[Emotes.Length];
            for (int i = 0; i < Emotes.Length; i++)
                rows[i] = new ListMenuUI.Row
                {
                    label = Emotes[i].Item1,
                    hint = Emotes[i].Item2.Length > 0 ? "hotkey [" + Emotes[i].Item2 + "]" : string.Empty,
                    right = string.Empty, enabled = true
                };
            ListMenuUI.Show("Emotes", "Show the island how you feel", rows, pick =>
            {
                // The list is closed before the emote plays.
                ListMenuUI.Close();
                // With no local avatar the pick does nothing.
                PlayerAvatar.Local?.DoEmote(Emotes[pick].Item3);
            }, null);
        }
    }
}
