/*
 * Fades emissive lighting in as night falls, each component working out its own night factor from
 * DayNightCycle.SunElevation. NightGlow copies the configured materials and swaps the copies onto
 * every renderer at Start. Each frame it then sets their emission, with optional flicker.
 * NightLamp scales one light, a bulb's emission and a particle rate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeedGame.World
{
    public class NightGlow : MonoBehaviour
    {
        [System.Serializable]
        public struct GlowMaterial
        {
            public Material material;
            [ColorUsage(false, true)] public Color glowColor;
            [Range(0f, 1f)] public float flicker;
        }

        [SerializeField] private GlowMaterial[] materials = new GlowMaterial[0];

        private readonly List<Material> clones = new List<Material>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<float> flickers = new List<float>();

        private void Start()
        {
            // clones, colors and flickers stay index-aligned, and cloneIndex maps each original
            // material to its clone's index.
            var cloneIndex = new Dictionary<Material, int>();
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i].material == null) continue;
                var clone = new Material(materials[i].material);
                clone.EnableKeyword("_EMISSION");
                clones.Add(clone);
                colors.Add(materials[i].glowColor);
                flickers.Add(materials[i].flicker);
                cloneIndex[materials[i].material] = clones.Count - 1;
            }

            // Swap every renderer over to the glowing copies.
            foreach (var rend in FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // sharedMaterials returns a copy, so the edited array is written back only when a
                // slot changed; only renderers present at Start, active or not, are swapped.
                var shared = rend.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < shared.Length; i++)
                {
                    if (shared[i] != null && cloneIndex.TryGetValue(shared[i], out int index))
                    {
                        shared[i] = clones[index];
                        changed = true;
                    }
                }
                if (changed) rend.sharedMaterials = shared;
            }
        }

        private void Update()
        {
            // night is 1 at sun elevation -4 or lower and 0 at +12 or higher.
            float night = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((DayNightCycle.SunElevation + 4f) / 16f));
            for (int i = 0; i < clones.Count; i++)
            {
                float level = 1f;
                if (flickers[i] > 0f)
                {
                    // With flicker f, a sine at 9 rad/s dims by up to f when the noise exceeds 0.7
                    // and by up to 0.15f otherwise; f = 1 can reach 0 in a burst but stays at 0.85
                    // or more between bursts. The offsets by i give each material its own phase
                    // and noise track.
                    level = 1f - flickers[i] * (0.5f + 0.5f * Mathf.Sin(Time.time * 9f + i * 3.1f))
                                 * (Mathf.PerlinNoise(Time.time * 2f, i) > 0.7f ? 1f : 0.15f);
                }
                clones[i].SetColor("_EmissionColor", colors[i] * (night * level));
            }
        }
    }

    public class NightLamp : MonoBehaviour
    {
        [SerializeField] private float nightIntensity = 2.2f;
        [SerializeField] private Light lampLight;
        [SerializeField] private float dayIntensity;
        [SerializeField] private Color bulbColor = new Color(1f, 0.82f, 0.50f);
        [SerializeField] private float bulbEmission = 3f;
        [SerializeField] private Renderer bulb;
        [SerializeField] private ParticleSystem particles;
        [SerializeField] private float nightEmissionRate = 10f;

        private Material bulbMaterial;

        private void Awake()
        {
            if (bulb != null)
            {
                // Reading material gives this renderer its own instance, so tinting it leaves
                // other bulbs alone; the base colour lands halfway between bulbColor and white.
                bulbMaterial = bulb.material;
                bulbMaterial.EnableKeyword("_EMISSION");
                bulbMaterial.color = Color.Lerp(bulbColor, Color.white, 0.5f);
            }
        }

        private void Update()
        {
            // night is 1 at sun elevation -6 or lower and 0 at +16 or higher, a slower fade than
            // the sky's.
            float night = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((DayNightCycle.SunElevation + 6f) / 22f));
            if (lampLight != null)
            {
                lampLight.intensity = Mathf.Lerp(dayIntensity, nightIntensity, night);
                // Below 0.02 the light is switched off instead of left at a near-zero intensity.
                lampLight.enabled = lampLight.intensity > 0.02f;
            }
            // Emission is written only when the bulb's shader has that property.
            if (bulbMaterial != null && bulbMaterial.HasProperty("_EmissionColor"))
                bulbMaterial.SetColor("_EmissionColor", bulbColor * (night * bulbEmission));
            if (particles != null)
            {
                var emission = particles.emission;
                // The rate follows night, so it reaches zero in full day.
                emission.rateOverTime = night * nightEmissionRate;
            }
        }
    }
}
