using UnityEngine;

namespace WeedGame.World
{
    /// Sky driver for the stylized cel look: pushes the day/night gradient,
    /// cloud colours, sun colour and direction, overcast and lightning into
    /// the sky material every frame, and sets the trilight ambient to match.
    public class SkyController : MonoBehaviour
    {
        static readonly int ZenithId = Shader.PropertyToID("_Zenith");
        static readonly int HorizonId = Shader.PropertyToID("_Horizon");
        /// The current horizon colour, for anything that blends into the sky.
        public static Color Horizon { get; private set; } = new Color(0.66f, 0.82f, 0.96f);
        static readonly int GroundId = Shader.PropertyToID("_Ground");
        static readonly int SunDirId = Shader.PropertyToID("_SunDir");
        static readonly int SunColorId = Shader.PropertyToID("_SunColor");
        static readonly int CloudLitId = Shader.PropertyToID("_CloudLit");
        static readonly int CloudShadeId = Shader.PropertyToID("_CloudShade");
        static readonly int NightId = Shader.PropertyToID("_Night");
        static readonly int OvercastId = Shader.PropertyToID("_Overcast");
        static readonly int CoverId = Shader.PropertyToID("_CloudCover");

        Material sky;
        Light sun;
        float cover = 0.5f;

        /// False until the first Update has set Horizon.
        public static bool Active { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            // Adds one controller after scene load unless the scene already has one.
            if (Object.FindAnyObjectByType<SkyController>() != null) return;
            new GameObject("SkyController").AddComponent<SkyController>();
        }

        void Start()
        {
            // If the shader can't be found, sky keeps whatever the scene had; Update does nothing
            // only when that is null.
            sky = RenderSettings.skybox;
            // Keep the scene's sky material when it uses the stylized shader;
            // otherwise make a new one.
            if (sky == null || sky.shader == null || sky.shader.name != "WeedGame/StylizedSky")
            {
                var shader = Shader.Find("WeedGame/StylizedSky");
                if (shader != null)
                {
                    sky = new Material(shader);
                    RenderSettings.skybox = sky;
                }
            }
            else
            {
                // Own an instance so our updates never write through the saved
                // .mat asset.
                sky = new Material(sky);
                RenderSettings.skybox = sky;
            }
            // The first directional light found is the sun; without one the sun points straight up
            // and is white.
            foreach (var l in Object.FindObjectsByType<Light>())
                if (l.type == LightType.Directional) { sun = l; break; }
            cover = Random.Range(0.35f, 0.6f); // where this session's puffs sit
        }

        /// Three-way lerp: night to dusk over the first leg, then toward day
        /// over the second. Both gradient endpoints and both cloud colours
        /// share this pairing, so they always move together.
        static Color Mix(Color night, Color dusk, Color day, float toDusk, float toDay)
        {
            return Color.Lerp(Color.Lerp(night, dusk, toDusk), day, toDay);
        }

        void Update()
        {
            if (sky == null) return;
            float elev = DayNightCycle.SunElevation;
            // In degrees of elevation: day ramps 0→1 from −14° to 2°, dusk from 2° to 28°, and
            // night falls 1→0 from −8° to 4°.
            float day = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elev + 14f) / 16f));
            float dusk = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elev - 2f) / 26f));
            float night = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elev + 8f) / 12f));
            float overcast = Mathf.Clamp01(WeatherState.Overcast);
            // Mix blends night toward dusk by day, then toward the day colour by dusk: at 2° the
            // gradient sits fully on its dusk colours and reaches the day colours only at 28°.
            var zenith = Mix(new Color(0.015f, 0.025f, 0.075f), new Color(0.24f, 0.32f, 0.6f), new Color(0.15f, 0.4f, 0.85f), day, dusk);
            var horizon = Mix(new Color(0.05f, 0.07f, 0.15f), new Color(1f, 0.6f, 0.36f), new Color(0.66f, 0.82f, 0.96f), day, dusk);
            // The overcast grey darkens with night, so a cloudy night is not lit grey.
            var grey = Color.Lerp(new Color(0.58f, 0.62f, 0.68f), new Color(0.05f, 0.06f, 0.1f), night);
            // Overcast pulls at most 75% toward grey at the zenith and 70% at the horizon.
            zenith = Color.Lerp(zenith, grey * 0.85f, overcast * 0.75f);
            horizon = Color.Lerp(horizon, grey * 1.05f, overcast * 0.7f);
            var ground = horizon * 0.75f;
            var cloudLit = Mix(new Color(0.1f, 0.12f, 0.22f), new Color(1f, 0.72f, 0.52f), new Color(1f, 1f, 1f), day, dusk);
            var cloudShade = Mix(new Color(0.03f, 0.04f, 0.09f), new Color(0.5f, 0.38f, 0.5f), new Color(0.62f, 0.69f, 0.82f), day, dusk);
            var sunDir = sun != null ? -sun.transform.forward : Vector3.up;
            var sunColor = sun != null ? sun.color : Color.white;

            // Lightning briefly brightens the gradient.
            float flash = Mathf.Clamp01(WeatherState.Flash);
            // The flash lands before Horizon is published, so anything blending into the sky
            // flashes too.
            if (flash > 0f)
            {
                zenith = Color.Lerp(zenith, new Color(0.85f, 0.88f, 1f), flash * 0.6f);
                horizon = Color.Lerp(horizon, new Color(0.9f, 0.92f, 1f), flash * 0.6f);
            }

            // Active turns true on the first frame with a sky material and never goes back to
            // false.
            Horizon = horizon;
            Active = true;
            sky.SetColor(ZenithId, zenith);
            sky.SetColor(HorizonId, horizon);
            sky.SetColor(GroundId, ground);
            sky.SetColor(CloudLitId, cloudLit);
            sky.SetColor(CloudShadeId, cloudShade);
            sky.SetVector(SunDirId, new Vector4(sunDir.x, sunDir.y, sunDir.z, 0f));
            sky.SetColor(SunColorId, sunColor);
            sky.SetFloat(NightId, night);
            sky.SetFloat(OvercastId, overcast);
            sky.SetFloat(CoverId, cover);

            // Trilight ambient for the cel look.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            // Ground ambient runs at 55% of its colour until dusk is full at 28°.
            float groundBoost = Mathf.Lerp(0.55f, 1f, dusk); // ground light stays dimmer until full day
            RenderSettings.ambientSkyColor = Color.Lerp(new Color(0.06f, 0.08f, 0.17f), Color.Lerp(new Color(0.5f, 0.42f, 0.5f), new Color(0.6f, 0.68f, 0.82f), dusk), day)
                * (overcast > 0f ? Mathf.Lerp(1f, 0.85f, overcast) : 1f);
            RenderSettings.ambientEquatorColor = Color.Lerp(new Color(0.06f, 0.07f, 0.14f), Color.Lerp(new Color(0.55f, 0.42f, 0.4f), new Color(0.52f, 0.52f, 0.5f), dusk), day);
            // Lightning is added after the sky and equator bases are set; ground ambient gets
            // none.
            RenderSettings.ambientSkyColor += Color.white * (flash * 0.45f);
            RenderSettings.ambientEquatorColor += Color.white * (flash * 0.3f);
            RenderSettings.ambientGroundColor = Color.Lerp(new Color(0.03f, 0.035f, 0.07f), Color.Lerp(new Color(0.25f, 0.2f, 0.2f), new Color(0.3f, 0.28f, 0.24f), dusk), day) * groundBoost;
        }
    }
}
