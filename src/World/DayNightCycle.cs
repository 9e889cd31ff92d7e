/*
 * Turns a shared clock (NetworkTime.time plus SleepClock.Offset) into a day fraction. From that it
 * sets the directional light's angle, colour and intensity, along with ambient light, fog colour
 * and fog density. Awake registers the single static instance. Start picks the first directional
 * light it finds, and Update does nothing until one exists. The static properties expose the state
 * to other code, such as Campfire reading SunElevation, and return fixed defaults when no instance
 * exists.
 */
using Mirror;
using UnityEngine;
using WeedGame.Avatar;

namespace WeedGame.World
{
    public class DayNightCycle : MonoBehaviour
    {
        [SerializeField] private float dayLengthSeconds = 840f;
        [SerializeField, Range(0f, 1f)] private float startTime = 0.1f;

        /// <summary>
        /// Stays at 30 until an Update with a sun has run.
        /// </summary>
        public static float SunElevation { get; private set; } = 30f;
        public static float DayLength => instance != null ? instance.dayLengthSeconds : 840f;
        public static float CurrentT => instance != null ? instance.Compute() : 0.2f;
        /// <summary>
        /// Wraps the day fraction into [0,1). For example, a clock of 420 s on an 840 s day with
        /// start 0.1 gives 0.5 + 0.1 = 0.6.
        /// </summary>
        private float Compute() => (float)(((NetworkTime.time + SleepClock.Offset) / dayLengthSeconds + startTime) % 1.0);
        /// <summary>Days elapsed on the shared network clock, including the start offset.</summary>
        public static double TotalDays => instance != null
            ? (NetworkTime.time + SleepClock.Offset) / instance.dayLengthSeconds + instance.startTime
            : (NetworkTime.time + SleepClock.Offset) / 840.0 + 0.1;

        private Light sun;
        private static DayNightCycle instance;

        private static readonly Color NightAmbient = new Color(0.07f, 0.09f, 0.18f);
        private static readonly Color DayAmbient = new Color(0.55f, 0.52f, 0.50f);
        private static readonly Color NightFog = new Color(0.05f, 0.06f, 0.10f);
        private static readonly Color DayFog = new Color(0.78f, 0.82f, 0.86f);
        private static readonly Color SunLow = new Color(1.00f, 0.55f, 0.30f);
        private static readonly Color SunHigh = new Color(1.00f, 0.94f, 0.82f);

        private void Awake()
        {
            instance = this;
        }

        private void Start()
        {
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.type == LightType.Directional) { sun = l; break; }
        }

        private void Update()
        {
            if (sun == null)
                return;
            // The sun follows a sine of the fraction. It peaks at +65° at 0.25, is 0° at 0 and
            // 0.5, and is lowest at -65° at 0.75. A fraction of 0.6 gives about -38°.
            float elevation = Mathf.Sin(Compute() * Mathf.PI * 2f) * 65f;
            SunElevation = elevation;
            sun.transform.rotation = Quaternion.Euler(elevation, -30f, 0f);

            // Full day brightness and colour are reached at 25° elevation. Ambient blends across
            // -12° to 18°.
            float day = Mathf.Clamp01(elevation / 25f);
            float ambientT = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elevation + 12f) / 30f));
            sun.intensity = Mathf.Lerp(0f, 1.1f, Mathf.SmoothStep(0f, 1f, day)) * (1f - 0.6f * WeatherState.Overcast);
            sun.color = Color.Lerp(SunLow, SunHigh, day);
            RenderSettings.ambientLight = Color.Lerp(NightAmbient, DayAmbient, ambientT);

            var fog = Color.Lerp(NightFog, DayFog, ambientT);
            // warm tint around sunrise/sunset
            float dusk = Mathf.Clamp01(1f - Mathf.Abs(elevation - 3f) / 14f);
            fog = Color.Lerp(fog, new Color(0.98f, 0.62f, 0.42f), dusk * 0.55f);
            if (SkyController.Active)
                fog = Color.Lerp(fog, SkyController.Horizon, 0.8f);
            RenderSettings.fogColor = fog;

            float nightT = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elevation + 6f) / 14f));
            // Fog is densest in day (0.0022) and thinnest at night (0.0003). Rain and overcast
            // multiply it, so full rain alone gives 2.6×.
            RenderSettings.fogDensity = Mathf.Lerp(0.0022f, 0.0003f, nightT) * (1f + 1.6f * WeatherState.Rain + 0.4f * WeatherState.Overcast);
        }
    }
}
