/*
 * Records notices in a session list that holds only the newest 24, and raises an event for each
 * new one.
 */
using System;
using System.Collections.Generic;

namespace WeedGame.Player
{
    /// <summary>
    /// Session notice log with a capped history.
    /// </summary>
    public static class HudNotice
    {
        public static event Action<string> Notified;

        public const int MaxHistory = 24;

        static readonly List<string> history = new List<string>();

        public static IReadOnlyList<string> History => history;

        public static void Show(string message)
        {
            history.Add(message);
            // Trimming after the add means the 25th notice drops the oldest. The event fires
            // afterwards, so handlers already see the message in History.
            if (history.Count > MaxHistory) history.RemoveAt(0);
            Notified?.Invoke(message);
        }
    }
}
