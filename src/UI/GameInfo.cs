using UnityEngine;

namespace WeedGame.UI
{
    /// <summary>
    /// The island's name and release stage, in one place so the Options screen, the main menu, the
    /// multiplayer lobby and the first-launch notice always agree.
    /// </summary>
    public static class GameInfo
    {
        /// <summary>
        /// VersionTag writes the title out itself, so changing this constant does not change it.
        /// </summary>
        public const string DisplayName = "The Higher Isle";
        /// <summary>
        /// When this is empty, VersionTag drops the "  -  " stage suffix.
        /// </summary>
        public const string Stage = "Early Access";   // empty string once it's a finished game

        /// <summary>"The Higher Isle v0.3.2" (+ stage), straight off Application.version.</summary>
        public static string VersionTag => string.IsNullOrEmpty(Stage)
            ? "The Higher Isle v" + Application.version
            : "The Higher Isle v" + Application.version + "  -  " + Stage;

        public static readonly Color StageColor = new Color(1f, 0.62f, 0.25f, 1f);
    }
}
