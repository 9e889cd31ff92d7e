using Mirror;
using UnityEngine;
using WeedGame.World;

namespace WeedGame.Casino
{
    /// <summary>
    /// The boat is away at sea most of the time and sails in for a public window.
    /// It's derived from DayNightCycle.TotalDays and NetworkTime, so server and every client
    /// agree without extra networking: pure local math.
    /// </summary>
    public static class CasinoSchedule
    {
        /// <summary>One visit every this many in-game days.</summary>
        public const int CycleDays = 2;
        /// <summary>
        /// Arrival and departure lengths in real seconds, turned into fractions of a day by
        /// dividing by DayLength.
        /// </summary>
        public const float ArriveSeconds = 50f;
        public const float DepartSeconds = 50f;
        /// <summary>
        /// WarnSeconds only feeds the ModeSendAway timeline here.
        /// </summary>
        public const float WarnSeconds = 120f; // "sailing away" notice lead time before leaving

        /// <summary>Test modes set via CasinoDirector.Mode.</summary>
        public const int ModeSchedule = -1; // the normal CycleDays rhythm
        public const int ModeAway = 0;      // forced away
        public const int ModeDocked = 1;    // forced docked until changed
        public const int ModeSailIn = 2;    // from now: arrive, then stay docked
        public const int ModeSendAway = 3;  // from now: warn, then depart

        static float DayLen => DayNightCycle.DayLength;

        /// <summary>Current state, honouring the test mode; falls back to the schedule when none is set.</summary>
        public static BoatState Evaluate(out float progress)
        {
            progress = 0f;
            var dir = CasinoDirector.Instance;
            // With no director the schedule always applies, so dir is non-null in every
            // forced-mode branch below.
            int mode = dir != null ? dir.Mode : ModeSchedule;
            double now = NetworkTime.time;
            switch (mode)
            {
                case ModeAway:
                    return BoatState.Away;
                case ModeDocked:
                    return BoatState.Docked;
                case ModeSailIn: // stays docked until switched away
                {
                    float e = (float)(now - dir.ModeSince);
                    if (e < ArriveSeconds) { progress = Mathf.Clamp01(e / ArriveSeconds); return BoatState.Arriving; }
                    return BoatState.Docked;
                }
                case ModeSendAway:
                {
                    // e counts from the end of the warning: 150 s after ModeSince gives e = 30,
                    // Departing with progress 0.6.
                    float e = (float)(now - dir.ModeSince) - WarnSeconds;
                    if (e < 0f) return BoatState.Docked;
                    if (e < DepartSeconds) { progress = Mathf.Clamp01(e / DepartSeconds); return BoatState.Departing; }
                    return BoatState.Away;
                }
                default:
                    return ScheduleState(out progress);
            }
        }

        /// <summary>Normal rhythm only, ignoring test modes.</summary>
        public static BoatState ScheduleState(out float progress)
        {
            progress = 0f;
            double phase = Phase();
            double arriveFrac = ArriveSeconds / DayLen;
            double departFrac = DepartSeconds / DayLen;
            // Phase runs over [0, CycleDays); the first whole day is the visit and the rest of the
            // cycle is away.
            if (phase >= 1.0) return BoatState.Away;
            // If DayLength were 600 s, arrival would take the first 50 / 600 ≈ 0.083 of the visit
            // day.
            if (phase < arriveFrac) { progress = (float)(phase / arriveFrac); return BoatState.Arriving; }
            if (phase >= 1.0 - departFrac) { progress = (float)((phase - (1.0 - departFrac)) / departFrac); return BoatState.Departing; }
            return BoatState.Docked;
        }

        public static BoatState State { get { return Evaluate(out _); } }
        /// <summary>
        /// Only fully docked counts as open, so arriving and departing also unseat players through
        /// CasinoGame.Update.
        /// </summary>
        public static bool IsOpen => State == BoatState.Docked;

        static double Phase()
        {
            // C# % keeps the dividend's sign, so a negative TotalDays is shifted back into range.
            double p = DayNightCycle.TotalDays % CycleDays;
            if (p < 0) p += CycleDays;
            return p;
        }

        /// <summary>Seconds until it pulls away again. Zero when not docked; infinite during the
        /// docked / sail-in test modes.</summary>
        public static float SecondsUntilDeparture()
        {
            var dir = CasinoDirector.Instance;
            int mode = dir != null ? dir.Mode : ModeSchedule;
            if (State != BoatState.Docked) return 0f;
            if (mode == ModeSendAway) return Mathf.Max(0f, WarnSeconds - (float)(NetworkTime.time - dir.ModeSince));
            if (mode == ModeDocked || mode == ModeSailIn) return float.PositiveInfinity; // test visits don't auto-leave
            // Time left until the departing phase begins, not until the boat is away.
            double secs = (1.0 - DepartSeconds / DayLen) - Phase();
            return Mathf.Max(0f, (float)(secs * DayLen));
        }

        /// <summary>Seconds until it's next due (only meaningful while away).</summary>
        public static float SecondsUntilArrival()
        {
            var dir = CasinoDirector.Instance;
            int mode = dir != null ? dir.Mode : ModeSchedule;
            if (State != BoatState.Away) return 0f;
            if (mode != ModeSchedule) return float.PositiveInfinity;
            // Counts to the start of the next cycle, when phase wraps back to 0.
            return Mathf.Max(0f, (float)((CycleDays - Phase()) * DayLen));
        }

        public static string Countdown(float seconds)
        {
            if (float.IsInfinity(seconds)) return "a while";
            // Rounded up, so 0.2 s reads "1 s" and 125 s reads "2 min 05 s".
            int s = Mathf.CeilToInt(seconds);
            if (s < 60) return s + " s";
            return (s / 60) + " min " + (s % 60).ToString("00") + " s";
        }

        public static string StatusLine()
        {
            switch (State)
            {
                case BoatState.Arriving: return "Sailing into the harbour right now!";
                case BoatState.Departing: return "Sailing away - see you next time.";
                case BoatState.Docked:
                    float d = SecondsUntilDeparture();
                    return float.IsInfinity(d) ? "Docked at the harbour pier."
                        : "Docked at the harbour pier - leaves in " + Countdown(d) + ".";
                default:
                {
                    float a = SecondsUntilArrival();
                    return float.IsInfinity(a) ? "Away at sea."
                        : "Away at sea - next visit in " + Countdown(a) + ".";
                }
            }
        }
    }
}
