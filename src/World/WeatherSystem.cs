using Mirror;
using UnityEngine;
using WeedGame.Audio;

namespace WeedGame.World
{
    /// <summary>Eases WeatherState towards the weather of the moment and rains through a child
    /// particle system. Runs on every peer from the shared clock, so all see the same sky.</summary>
    public class WeatherSystem : MonoBehaviour
    {
        public static WeatherSystem Instance { get; private set; }

        /// <summary>(overcast, rain) that override the clock's weather kind and the auto weather.</summary>
        public static (float, float)? Forced;

        [SerializeField] private float seed = 17.3f;
        [SerializeField] private float maxRainRate = 600f;

        private ParticleSystem rain;

        private void Awake()
        {
            Instance = this;
            rain = GetComponentInChildren<ParticleSystem>();
            if (rain != null) return;
            var go = new GameObject("Rain");
            go.transform.SetParent(transform, false);
            rain = go.AddComponent<ParticleSystem>();
            var main = rain.main;
            main.startLifetime = 1.2f;
            main.startSpeed = 14f;
            main.startSize = 0.05f;
            main.maxParticles = 3000;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var shape = rain.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            var emission = rain.emission;
            emission.rateOverTime = 0f;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Target (overcast, rain): Forced, else the clock's kind, else a slow noise walk.</summary>
        private (float, float) Target()
        {
            if (Forced.HasValue) return Forced.Value;
            int kind = SleepClock.Instance != null ? SleepClock.Instance.Weather : -1;
            if (kind == 0) return (0f, 0f);
            if (kind == 1) return (0.75f, 0f);
            if (kind == 2) return (0.95f, 1f);
            float n = Mathf.PerlinNoise(seed, (float)((NetworkTime.time + SleepClock.Offset) / 400.0));
            return (Mathf.Clamp01((n - 0.4f) / 0.4f), Mathf.Clamp01((n - 0.7f) / 0.2f));
        }

        private void Update()
        {
            var (overcast, wet) = Target();
            float dt = Time.deltaTime;
            WeatherState.Overcast = Mathf.MoveTowards(WeatherState.Overcast, overcast, dt * 0.3f);
            WeatherState.Rain = Mathf.MoveTowards(WeatherState.Rain, wet, dt * 0.25f);
            WeatherState.Flash = Mathf.MoveTowards(WeatherState.Flash, 0f, dt * 3f);
            // Heavy rain brings lightning now and then.
            if (WeatherState.Rain > 0.7f && Random.value < dt * 0.05f)
            {
                WeatherState.Flash = 1f;
                GameAudio.Play("thunder", 0.6f);
            }

            var emission = rain.emission;
            emission.rateOverTime = WeatherState.Rain * maxRainRate;
            var cam = Camera.main;
            if (cam != null) rain.transform.position = cam.transform.position + Vector3.up * 12f;
        }
    }
}
