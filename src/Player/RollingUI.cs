using System;
using UnityEngine;

namespace WeedGame.Player
{
    /// <summary>
    /// Bridge between the rolling minigame and its HUD: the controller pushes step progress and
    /// results through these events and the HUD renders them, so the minigame has no UI dependency.
    /// </summary>
    public static class RollingUI
    {
        public struct Step
        {
            public int index, count;
            public string title, instruction;
            public float progress;            // 0..1 rolling progress
            public string footer;             // short evaluation line

            /// <summary>Short how-to text for the current step.</summary>
            public string tutorial;
            /// <summary>One-line report of the previous step's result.</summary>
            public string feedback;
            /// <summary>Seconds since <see cref="feedback"/> was set.</summary>
            public float feedbackAge;
            /// <summary>Cue position 0..1 (burn speed). Negative = hidden.</summary>
            public float speed;
        }

        public struct Result
        {
            public int grade; public string gradeName;
            public int score;
            public string style;
            public float grind, crutch, sprinkle, tight, seal;
            public string effect;
            public bool newBest;
            /// <summary>How the joint ended up; null for controllers with no joint to report.</summary>
            public string joint;
        }

        /// <summary>
        /// Nullable: null means hide the step display, which is what Hide sends.
        /// </summary>
        public static event Action<Step?> StepUpdated;
        public static event Action<Result> ResultShown;

        /// <summary>
        /// The struct is passed by value, so each subscriber gets its own copy.
        /// </summary>
        public static void ShowStep(Step step) => StepUpdated?.Invoke(step);

        public static void ShowStep(int index, int count, string title, string instruction, float progress01, string footer = null)
        {
            // speed -1 hides the cue. Tutorial, feedback and feedbackAge keep their defaults (null
            // and 0).
            var s = new Step { index = index, count = count, title = title, instruction = instruction, progress = progress01, footer = footer, speed = -1f };
            StepUpdated?.Invoke(s);
        }

        public static void ShowResult(Result result) => ResultShown?.Invoke(result);

        // Simple label + progress surface.
        public static event Action<string, float> ProgressUpdated;
        /// <summary>
        /// A null label is the hide signal, so callers showing progress should pass a label.
        /// </summary>
        public static void Show(string label, float progress01) => ProgressUpdated?.Invoke(label, progress01);
        /// <summary>
        /// Clears both surfaces: a null label for the progress line and a null step for the step
        /// display.
        /// </summary>
        public static void Hide() { ProgressUpdated?.Invoke(null, 0f); StepUpdated?.Invoke(null); }
    }
}
