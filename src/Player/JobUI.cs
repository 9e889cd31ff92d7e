/*
 * Relays job data to subscribed interface code. Each call raises one static event and does nothing
 * when no handler is attached. Panel carries one frame of the job panel, Result carries a run's
 * settlement, and Paid carries the paycheck with its rank line.
 */
using System;

namespace WeedGame.Player
{
    /// <summary>
    /// Events carrying job panel, result and pay data to the interface.
    /// </summary>
    public static class JobUI
    {
        /// <summary>One frame of the job panel.</summary>
        public struct Panel
        {
            public string title, rank, counter;
            public float timer, timerWarn;
            public string instruction;
            public float progress;
            public string feedback;
            public float feedbackAge;
            public bool feedbackBad;
            public string tutorial;
            public string card, cardTitle;
            public float meter, meterLo, meterHi;
            public string meterLabel;
            public string footer;
        }

        /// <summary>The settlement a run earns, ready to draw.</summary>
        public struct Result
        {
            public string title;
            public int grade;
            public string gradeName;
            public int score;
            public string[] partNames;
            public float[] parts;
            public int basePay, gradePay, tips, nightPay, total;
            public string rankLine, note;
        }

        /// <summary>
        /// Carries either a frame or null: Show sends a Panel and Hide sends null, so handlers must
        /// treat null as hide.
        /// </summary>
        public static event Action<Panel?> PanelUpdated;
        public static event Action<Result> ResultShown;
        /// <summary>
        /// Arguments are the total pay, whether the run promoted the player, and the rank line.
        /// </summary>
        public static event Action<int, bool, string> Paid;

        public static void Show(Panel panel) => PanelUpdated?.Invoke(panel);

        public static void Hide() => PanelUpdated?.Invoke(null);

        public static void ShowResult(Result result) => ResultShown?.Invoke(result);

        /// <summary>Paycheck + rank/promotion line.</summary>
        public static void ShowPaid(int total, bool promoted, string rankLine) =>
            Paid?.Invoke(total, promoted, rankLine);
    }
}
