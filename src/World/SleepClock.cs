using Mirror;
using UnityEngine;

namespace WeedGame.World
{
    /// <summary>The shared clock's offset and the weather kind: sleeping and the admin move the
    /// day forward by growing Offset, which DayNightCycle adds to the network time.</summary>
    public class SleepClock : NetworkBehaviour
    {
        public static SleepClock Instance { get; private set; }

        /// <summary>Seconds added to NetworkTime.time; a copy of the synced offset on every peer.</summary>
        public static double Offset;

        [SyncVar(hook = nameof(OnOffsetChanged))] private double offset;
        /// <summary>-1 auto, 0 clear, 1 cloudy, 2 rain; read by WeatherSystem.</summary>
        [SyncVar] private int weather = -1;
        /// <summary>Server: TotalDays at the last wake-up; a second sleeper that night is refused.</summary>
        private double wokeAt = double.MinValue;

        public int Weather => weather;

        private void Awake()
        {
            Instance = this;
            Offset = offset;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            Offset = offset;
        }

        private void OnOffsetChanged(double oldValue, double newValue) => Offset = newValue;

        /// <summary>Moves the day on to 06:00 (t = 0). False when someone already slept this
        /// night: within 0.4 days of the last wake-up.</summary>
        public bool ServerSkipToMorning()
        {
            if (DayNightCycle.TotalDays < wokeAt + 0.4) return false;
            ServerSetTimeOfDay(0f);
            wokeAt = DayNightCycle.TotalDays;
            return true;
        }

        /// <summary>Moves the clock forward to time of day t (0 = 06:00, 0.25 = noon).</summary>
        public void ServerSetTimeOfDay(float t)
        {
            // In doubles, a hair past t, so the day lands on t and not just short of it.
            double ahead = (t - DayNightCycle.TotalDays % 1.0 + 2.0) % 1.0 + 1e-6;
            offset += ahead * DayNightCycle.DayLength;
        }

        public void ServerSetWeather(int kind) => weather = Mathf.Clamp(kind, -1, 2);
    }
}
