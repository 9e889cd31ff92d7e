/*
 * Builds a campfire at Start by creating a child point light, three child particle systems (flame,
 * embers, smoke) and a looping audio source whose clip is generated in code. Every frame, Update
 * reads DayNightCycle.SunElevation to get a 0–1 "lit" factor. That factor scales the light, the
 * emission rates and the crackle volume. The two materials and the soft-circle texture sit in
 * static fields, so all campfires share them once the first one has made them. Update uses the
 * fields that Start assigns, so it relies on Start having run first.
 */
using UnityEngine;
using UnityEngine.Rendering;
using WeedGame.Audio;
using WeedGame.Avatar;

namespace WeedGame.World
{
    public class Campfire : MonoBehaviour
    {
        [SerializeField] private bool litOnlyAtNight = true;
        [SerializeField] private float intensity = 3.2f;

        private Light fireLight;
        private ParticleSystem flame;
        private ParticleSystem embers;
        private ParticleSystem smoke;
        private AudioSource crackle;
        /// <summary>
        /// Random per-instance offset, used as the Perlin row and the sine phase in Update, so that
        /// separate fires flicker out of step.
        /// </summary>
        private float seed;

        /// <summary>
        /// Lazily created caches, one per blend kind, shared by every campfire in the process.
        /// </summary>
        private static Material flameMat;
        private static Material smokeMat;
        private static Texture2D soft;

        private void Start()
        {
            seed = Random.value * 100f;
            var lightGo = new GameObject("FireLight");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            fireLight = lightGo.AddComponent<Light>();
            fireLight.type = LightType.Point;
            fireLight.color = new Color(1f, 0.55f, 0.2f);
            fireLight.range = 12f;
            fireLight.shadows = LightShadows.None;

            // Flame and embers use the additive material and smoke does not. The rates given here
            // are replaced every frame in Update by the same base values times the lit factor.
            flame = MakeSystem("Flame", 0.6f, new Color(1f, 0.6f, 0.15f, 0.9f), new Color(1f, 0.15f, 0.02f, 0f), 0.9f, 0.55f, 0.9f, 1.4f, 25f, true);
            embers = MakeSystem("Embers", 0.08f, new Color(1f, 0.8f, 0.3f, 1f), new Color(1f, 0.3f, 0.05f, 0f), 1.8f, 1.6f, 0.18f, 0.2f, 6f, true);
            smoke = MakeSystem("Smoke", 0.8f, new Color(0.35f, 0.35f, 0.36f, 0.35f), new Color(0.2f, 0.2f, 0.22f, 0f), 3.4f, 0.9f, 0.5f, 0.15f, 5f, false);

            crackle = gameObject.AddComponent<AudioSource>();
            crackle.spatialBlend = 1f;
            crackle.maxDistance = 14f;
            crackle.rolloffMode = AudioRolloffMode.Linear;
            crackle.loop = true;
            crackle.volume = 0.35f;
            crackle.clip = BuildCrackle();
            crackle.Play();
        }

        /// <summary>
        /// Creates a child particle system emitting upward from a narrow cone. gravity is negated
        /// and scaled by 0.1, so the flame's 1.4 becomes a gravityModifier of -0.14 and its
        /// particles rise. With additive set, particles shrink over their life; without it, they
        /// grow, which gives the smoke look.
        /// </summary>
        private ParticleSystem MakeSystem(string name, float startSize, Color from, Color to, float life, float speed, float radius, float gravity, float rate, bool additive)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.15f, 0f);
            // A -90° turn about X points the cone's local Z axis along world up.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before being configured, then started again at
            // the end with these settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            // Each of these ranges runs from part of the argument up to the full value. For the
            // flame, lifetime is picked between 0.63 and 0.9 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.6f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(startSize * 0.6f, startSize);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = -gravity * 0.1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 120;

            var emission = ps.emission;
            emission.rateOverTime = rate;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 10f;
            shape.radius = radius * 0.5f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(from, 0f), new GradientColorKey(to, 1f) },
                new[] { new GradientAlphaKey(from.a, 0f), new GradientAlphaKey(to.a, 1f) });
            col.color = grad;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Additive particles ease from scale 1 down to 0.1. Smoke eases from 0.5 up to 2.4.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, additive ? 1f : 0.5f, 1f, additive ? 0.1f : 2.4f));

            var psr = go.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = FlameMaterial(additive);
            psr.shadowCastingMode = ShadowCastingMode.Off;
            psr.receiveShadows = false;

            ps.Play();
            return ps;
        }

        /// <summary>
        /// Returns the cached material for the requested kind, or makes one. It copies the
        /// Resources template if one exists and otherwise uses the URP unlit particle shader,
        /// applies the soft circle as its texture, and stores it in the matching static field.
        /// </summary>
        private static Material FlameMaterial(bool additive)
        {
            if (additive && flameMat != null)
                return flameMat;
            if (!additive && smokeMat != null)
                return smokeMat;
            var template = Resources.Load<Material>("Materials/SmokeParticle");
            var mat = template != null
                ? new Material(template)
                : new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
            mat.mainTexture = SoftCircle();
            if (additive)
            {
                // Blend properties set only on the additive variant, with the destination factor
                // set to 1.
                mat.SetFloat("_Blend", 2f);
                mat.SetFloat("_DstBlend", 1f);
                flameMat = mat;
            }
            else
            {
                smokeMat = mat;
            }
            return mat;
        }

        /// <summary>
        /// Builds the shared 64×64 white texture once, with alpha fading radially. Each pixel
        /// centre is mapped to -1..1, and its alpha is 1 minus its distance from the centre, eased
        /// by smoothstep (3v²−2v³). A centre pixel at distance ≈0.022 gets alpha ≈254. Corner
        /// pixels beyond distance 1 get 0.
        /// </summary>
        private static Texture2D SoftCircle()
        {
            if (soft != null)
                return soft;
            soft = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    float v = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    v = v * v * (3f - 2f * v);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(v * 255f));
                }
            }
            soft.SetPixels32(px);
            soft.Apply();
            return soft;
        }

        /// <summary>
        /// Synthesizes 8 s of mono 44.1 kHz audio (352,800 samples). The fixed seed 9 makes each
        /// call produce the same samples, although each campfire still makes its own clip.
        /// Band-pass and high-pass filtered noise at 0.18 forms the bed.
        /// </summary>
        private static AudioClip BuildCrackle()
        {
            int len = 44100 * 8;
            var data = new float[len];
            var rng = new System.Random(9);
            var band = AmbientAudio.Biquad.BandPass(260f, 0.6f, 44100);
            var high = AmbientAudio.Biquad.HighPass(80f, 0.707f, 44100);
            for (int i = 0; i < len; i++)
            {
                float n = (float)(rng.NextDouble() * 2.0 - 1.0);
                data[i] = high.Process(band.Process(n)) * 0.18f;
            }

            // pops: short filtered noise bursts with a fast decay
            int pops = 72;
            for (int p = 0; p < pops; p++)
            {
                int start = rng.Next(0, len);
                int popLen = (int)(44100.0 * (0.004 + rng.NextDouble() * 0.01));
                float amp = 0.25f + 0.55f * (float)rng.NextDouble();
                float smooth = 0.25f + 0.35f * (float)rng.NextDouble();
                float lp = 0f;
                for (int s = 0; s < popLen; s++)
                {
                    float n = (float)(rng.NextDouble() * 2.0 - 1.0);
                    lp += (n - lp) * smooth;
                    float env = Mathf.Exp(-6f * s / popLen) * Mathf.Min(1f, s / 12f);
                    // The modulo wraps a pop that starts near the end back to the start of the
                    // buffer instead of indexing past it.
                    data[(start + s) % len] += lp * env * amp;
                }
            }

            // The window argument is 11025 samples, a quarter second at 44.1 kHz. The clip length
            // is then taken from the returned array, not from len.
            data = AmbientAudio.Seamless(data, 11025);
            var clip = AudioClip.Create("Crackle", data.Length, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void Update()
        {
            // night is 1 at sun elevation -2° or lower and 0 at 12° or higher, smoothstepped
            // between. At 5°, night is 0.5 and lit becomes 0.7. Any night value above about 0.714
            // gives full lit.
            float night = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((DayNightCycle.SunElevation + 2f) / 14f));
            float lit = litOnlyAtNight ? Mathf.Clamp01(night * 1.4f) : 1f;
            // Flicker stays roughly between 0.65 and 1.1. It mixes slow Perlin noise with a fast
            // sine.
            float flicker = 0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 7f, seed) + 0.1f * Mathf.Sin(Time.time * 23f + seed);
            fireLight.intensity = intensity * lit * flicker;
            // The light is switched off outright once lit drops to 0.02 or below.
            fireLight.enabled = lit > 0.02f;

            var flameEmission = flame.emission;
            flameEmission.rateOverTime = 25f * lit;
            var emberEmission = embers.emission;
            emberEmission.rateOverTime = 6f * lit;
            var smokeEmission = smoke.emission;
            // A floor of 0.25 keeps smoke at 1.25 particles/s even in full daylight, while the
            // flame and embers stop.
            smokeEmission.rateOverTime = 5f * Mathf.Max(lit, 0.25f);

            crackle.volume = 0.35f * lit;
        }
    }
}
