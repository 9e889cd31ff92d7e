using System;
using UnityEngine;
using WeedGame.Player;
using WeedGame.World;

namespace WeedGame.Audio
{
    /// <summary>
    /// Environmental bed under the spatial cues: three seamless procedurally synthesized
    /// loops (no asset downloads) blended by conditions.
    ///   - Wind: bandpassed noise layers modulated by slow random gusts.
    ///   - Surf: bandpassed noise shaped by two swell cycles, near the shore only.
    ///   - Crickets: sparse chirps from a few stereo-panned voices.
    /// Gulls cry over the coast by day; songbirds by day.
    /// </summary>
    public class AmbientAudio : MonoBehaviour
    {
        private AudioSource wind, crickets, surf;
        private AudioSource gulls;
        private float nextGull, nextBird;
        // 0..1, eased: 1 when listener is inside the interior zone.
        private float indoor;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // This runs once, after the first scene load. It only adds a new instance when none
            // exists, and that instance is kept across later scene loads.
            if (FindAnyObjectByType<AmbientAudio>() != null)
            {
                return;
            }
            var ambience = new GameObject("Ambience");
            DontDestroyOnLoad(ambience);
            ambience.AddComponent<AmbientAudio>();
        }

        private void Awake()
        {
            wind = CreateLoop("Wind", BuildWind());
            crickets = CreateLoop("Crickets", BuildCrickets());
            surf = CreateLoop("Surf", BuildSurf());
            // This is set after CreateLoop's 2D default, making surf mostly 3D.
            surf.spatialBlend = 0.75f; // directional: you hear which way the sea is
            surf.rolloffMode = AudioRolloffMode.Custom;
            // A constant rolloff turns off distance attenuation. Surf loudness comes only from
            // targetSurf, and spatialBlend gives direction only.
            surf.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
            surf.maxDistance = 500f;
            // The emitter is dragged along the shore every frame, so Doppler would bend the surf's
            // pitch with each move.
            surf.dopplerLevel = 0f;
            nextGull = Time.time + 8f;
            nextBird = Time.time + 5f;
        }

        private AudioSource CreateLoop(string loopName, AudioClip clip)
        {
            var go = new GameObject(loopName);
            go.transform.SetParent(transform, false);
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.spatialBlend = 0f;
            // Loops start silent and playing, then fade to their targets in Update.
            source.volume = 0f;
            source.Play();
            return source;
        }

        private void Update()
        {
            float sun = DayNightCycle.SunElevation;
            // Day is 0 at sun elevation -5 and 1 at 20, so 7.5 gives 0.5. The value stays clamped
            // through dawn and dusk.
            float day = Mathf.Clamp01((sun + 5f) / 25f);
            float vol = GameSettings.Ambience * 2f;

            // Interior atmosphere: when the listener is inside the interior zone, the
            // exterior loops tuck away to about 30% (like closing a window) instead of
            // stacking on top of the room audio. Eased so doors and stairs fade.
            AudioListener listener = FindAnyObjectByType<AudioListener>();
            // With no listener, inside stays false and the shore lookup runs from the origin.
            Vector3 listenerPosition = listener != null ? listener.transform.position : Vector3.zero;
            bool inside = listener != null && IndoorZone.Contains(listenerPosition);
            // At 2 per second a full indoor/outdoor transition takes 0.5 s.
            indoor = Mathf.MoveTowards(indoor, inside ? 1f : 0f, Time.deltaTime * 2f);
            float windowed = Mathf.Lerp(1f, 0.3f, indoor);

            // Wind ramps with elevation (a stroll on high ground hears more), plus
            // proximity to the coast.
            float wind = Mathf.Clamp01((listenerPosition.y - 6f) / 30f);
            float dist;
            Vector3 p;
            if (ShoreField.TryNearest(listenerPosition, out p, out dist))
            {
                // Shore wind is 0.6 within 5 m and reaches zero at 45 m; 25 m gives 0.3. Max means
                // whichever of elevation or shore is stronger wins.
                wind = Mathf.Max(wind, 0.6f * Mathf.Clamp01(1f - (dist - 5f) / 40f));
            }
            // this.wind is the AudioSource field, shadowed by the local wind factor. Lerp by
            // deltaTime is frame-rate-dependent smoothing, not a fixed fade time.
            this.wind.volume = Mathf.Lerp(this.wind.volume,
                (0.012f + day * 0.018f + wind * 0.06f) * vol * windowed, Time.deltaTime);
            crickets.volume = Mathf.Lerp(crickets.volume, (1f - day) * 0.14f * vol * windowed, Time.deltaTime);

            // Surf: move the emitter to the nearest shoreline point, volume by proximity.
            Vector3 listenerPos = listener != null ? listener.transform.position : Vector3.zero;
            float targetSurf = 0f;
            // Without a listener targetSurf stays 0, so the surf fades out. This call overwrites p
            // and dist from the wind lookup.
            if (listener != null && ShoreField.TryNearest(listenerPos, out p, out dist))
            {
                surf.transform.position = Vector3.Lerp(surf.transform.position, p + Vector3.up * 0.5f,
                    Time.deltaTime * 3f);
                targetSurf = Mathf.Clamp01(1f - (dist - 8f) / 57f); // full within 8 m, silent past 65 m
                targetSurf *= targetSurf;                            // squared: falls off quickly away from the shore
            }
            surf.volume = Mathf.Lerp(surf.volume, targetSurf * 0.12f * vol * windowed, Time.deltaTime * 2f);

            // Gulls: by day near the shore. Sources stay offshore/overhead.
            if (day > 0.2f && targetSurf > 0.35f && indoor < 0.5f && Time.time >= nextGull)
            {
                // The timer only advances while the conditions hold. A lapsed timer fires as soon
                // as the listener returns to a sunny shore.
                nextGull = Time.time + UnityEngine.Random.Range(7f, 18f);
                // This points from the listener toward the surf emitter so the gull sits seaward.
                // A zero-length dir normalizes to zero, leaving only the random offset.
                Vector3 dir = surf.transform.position - listenerPos;
                dir.y = 0f;
                Vector3 from = listenerPos + dir.normalized * UnityEngine.Random.Range(10f, 30f)
                    + new Vector3(UnityEngine.Random.Range(-15f, 15f), UnityEngine.Random.Range(6f, 14f),
                        UnityEngine.Random.Range(-15f, 15f));
                // Gulls reuse the chirp clip pitched down to 0.55–0.7.
                GameAudio.PlayAt("chirp", from, 0.4f, UnityEngine.Random.Range(0.55f, 0.7f));
            }

            // Songbirds from cover by day: higher-pitched than gulls, nearer, trilled.
            if (day > 0.3f && indoor < 0.5f && Time.time >= nextBird)
            {
                nextBird = Time.time + UnityEngine.Random.Range(5f, 14f);
                PlayBird();
            }
        }

        private static void PlayBird()
        {
            AudioListener listener = FindAnyObjectByType<AudioListener>();
            if (listener == null)
            {
                return;
            }
            Vector2 d = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(8f, 22f);
            Vector3 from = listener.transform.position + new Vector3(d.x, UnityEngine.Random.Range(3f, 8f), d.y);
            float pitch = UnityEngine.Random.Range(0.8f, 1.3f);
            GameAudio.PlayAt("chirp", from, 0.5f, pitch);
            // In 60% of calls a second note 12% higher makes a two-note trill.
            if (UnityEngine.Random.value < 0.6f)
            {
                GameAudio.PlayAt("chirp", from, 0.4f, pitch * 1.12f);
            }
        }

        /// <summary>Two-pole IIR bandpass/highpass (RBJ cookbook).</summary>
        public class Biquad
        {
            private float b0, b1, b2, a1, a2;
            private float x1, x2, y1, y2;

            public static Biquad BandPass(float hz, float q, int rate)
            {
                var f = new Biquad();
                f.SetBandPass(hz, q, rate);
                return f;
            }

            public static Biquad HighPass(float hz, float q, int rate)
            {
                var f = new Biquad();
                float w0 = 2f * Mathf.PI * hz / rate;
                float cos = Mathf.Cos(w0);
                float alpha = Mathf.Sin(w0) / (2f * q);
                float a0 = 1f + alpha;
                f.b0 = (1f + cos) / 2f / a0;
                f.b1 = -(1f + cos) / a0;
                f.b2 = (1f + cos) / 2f / a0;
                f.a1 = -2f * cos / a0;
                f.a2 = (1f - alpha) / a0;
                return f;
            }

            public void SetBandPass(float hz, float q, int rate)
            {
                float w0 = 2f * Mathf.PI * hz / rate;
                float cos = Mathf.Cos(w0);
                float alpha = Mathf.Sin(w0) / (2f * q);
                float a0 = 1f + alpha;
                // With b0 = alpha the bandpass peaks at unity gain at hz.
                b0 = alpha / a0;
                b1 = 0f;
                b2 = -alpha / a0;
                a1 = -2f * cos / a0;
                a2 = (1f - alpha) / a0;
            }

            public float Process(float x)
            {
                float y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1;
                x1 = x;
                y2 = y1;
                y1 = y;
                return y;
            }
        }

        /// <summary>Wind: three bandpassed noise layers (breath, airy wash, low drone) driven
        /// by slow random gusts, under a gentle swell that completes whole cycles in the
        /// 16 s clip. The seam is crossfaded.</summary>
        private static AudioClip BuildWind()
        {
            const int rate = 44100;
            const float fundamental = 1f / 16f;
            int sampleCount = (int)(rate * 16f);
            float[] data = new float[sampleCount];
            System.Random rng = new System.Random(7);
            // Filter the noise at synthesis rather than with filter components.
            Biquad breathBand = Biquad.BandPass(3000f, 0.7f, rate);
            Biquad airyBand = Biquad.BandPass(6200f, 1.2f, rate);     // faint airy tonal wash
            Biquad droneLow = Biquad.BandPass(700f, 0.8f, rate);      // low body, always present
            Biquad plosive = Biquad.HighPass(160f, 0.707f, rate);     // roll off sub-bass plosives
            float gustA = 0f, gustB = 0f;
            // Deterministic (fixed seed). Swell at 3 and 7 cycles per 16 s loop.
            for (int i = 0; i < sampleCount; i++)
            {
                float t = (float)i / rate;
                // One sample of noise feeds three layers:
                // - Breath: bandpassed noise scaled by two slowly smoothed random gusts.
                // - Airy: fainter high-band wash riding the breath.
                // - Drone: always-on low bandpass body.
                gustA += ((float)rng.NextDouble() - gustA) * 0.0009f;
                gustB += ((float)rng.NextDouble() - gustB) * 0.00035f;
                float breath = Mathf.Clamp01(0.45f + (gustA - 0.5f) * 2.2f + (gustB - 0.5f) * 1.2f);
                // swell ranges from about 0.65 to 1.05, and 3 and 7 cycles fit whole into 16 s.
                float swell = 0.85f + 0.15f * Mathf.Sin(2f * Mathf.PI * t * fundamental * 3f + 0.4f)
                                   + 0.05f * Mathf.Sin(2f * Mathf.PI * t * fundamental * 7f);
                // The rng draw order (gustA, gustB, noise) fixes the clip for seed 7. Adding or
                // reordering a draw changes the whole sound.
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                float body = breathBand.Process(noise) * (0.35f + 0.65f * breath)
                             + 0.35f * airyBand.Process(noise) * breath * breath
                             + 0.3f * droneLow.Process(noise);  // always on, so the bed tracks the wind fader
                data[i] = plosive.Process(body) * swell;
            }
            Normalize(data, 0.05f);
            data = Seamless(data, rate / 2);
            AudioClip clip = AudioClip.Create("WindLoop", data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static void Normalize(float[] data, float targetRms)
        {
            double sum = 0;
            foreach (float v in data)
            {
                sum += v * v;
            }
            float rms = (float)Math.Sqrt(sum / (double)data.Length);
            // A silent buffer is left as is instead of being scaled by an infinite gain.
            if (rms < 1e-9f)
            {
                return;
            }
            float gain = targetRms / rms;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] *= gain;
            }
        }

        /// <summary>Loop-safe cut: drops the last <paramref name="fade"/> samples and
        /// crossfades them linearly into the start, so the end flows into the beginning.</summary>
        public static float[] Seamless(float[] data, int fade)
        {
            int count = data.Length;
            // The result is shorter than the input by fade samples, so fade must not exceed
            // data.Length. The 30 s surf buffer with a 1 s fade becomes a 29 s clip.
            float[] output = new float[count - fade];
            Array.Copy(data, output, output.Length);
            for (int i = 0; i < fade; i++)
            {
                float t = (float)i / fade;
                // At i = 0 the output is entirely the dropped tail, which is exactly what played
                // just before the wrap, so the seam is continuous.
                output[i] = Mathf.Lerp(data[count - fade + i], data[i], t);
            }
            return output;
        }

        /// <summary>
        /// Surf: a low roar band and a spume hiss band of noise, gated by two swell cycles
        /// (3 and 5 per 30 s) that repeat exactly over the clip. The seam is crossfaded.
        /// </summary>
        private static AudioClip BuildSurf()
        {
            const int rate = 44100;
            const float cycle = 30f; // clip length; both swell cycles divide it evenly
            int sampleCount = (int)(rate * cycle);
            float[] data = new float[sampleCount];
            System.Random rng = new System.Random(19);
            // Bandpassed surf: low band for roar, high band for spume hiss.
            Biquad roar = Biquad.BandPass(220f, 0.6f, rate);
            Biquad spume = Biquad.BandPass(1100f, 0.5f, rate);
            Biquad plosive = Biquad.HighPass(70f, 0.707f, rate);
            // Fixed seed, so every build produces the same clip.
            for (int i = 0; i < sampleCount; i++)
            {
                float t = (float)i / rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                float s1 = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * t / cycle * 3f);
                float s2 = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * t / cycle * 5f + 1.1f);
                // s1 and s2 are 0..1, so g spans 0.25..1. Spume is also multiplied by g², so hiss
                // follows roughly g³ and bursts at swell peaks.
                float g = 0.25f + 0.75f * Mathf.Pow(0.65f * s1 + 0.35f * s2, 2f);
                float body = roar.Process(noise) * 0.9f + spume.Process(noise) * 1.1f * g * g;
                data[i] = plosive.Process(body) * g;
            }
            Normalize(data, 0.07f);
            data = Seamless(data, rate);
            AudioClip clip = AudioClip.Create("SurfLoop", data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>Crickets: four stereo-panned voices, each chirping in bursts of short
        /// tones at its own slightly jittered interval, with some chirps skipped. Chirps
        /// that would run past the end of the 12 s clip are dropped whole.</summary>
        private static AudioClip BuildCrickets()
        {
            const int rate = 44100;
            int sampleCount = rate * 12;
            float[] left = new float[sampleCount];
            float[] right = new float[sampleCount];
            System.Random rng = new System.Random(3);
            (float hz, float interval, int pulses, float amp, float pan, float start)[] voices =
            {
                (4350f, 0.78f, 3, 1.0f, -0.45f, 0.10f),
                (4720f, 0.66f, 4, 0.7f, 0.55f, 0.37f),
                (3980f, 0.93f, 3, 0.55f, 0.15f, 0.61f),
                (5150f, 0.71f, 3, 0.35f, -0.8f, 0.23f),
            };
            foreach (var v in voices)
            {
                // This is a constant-power pan with pan in -1..1 mapped to 0..π/2. Pan 0 gives
                // 0.707 per side; pan -0.45 gives about 0.91 left and 0.42 right.
                float vol = Mathf.Cos((v.pan + 1f) * Mathf.PI * 0.25f);
                float vor = Mathf.Sin((v.pan + 1f) * Mathf.PI * 0.25f);
                float t0 = v.start;
                // This keeps a whole chirp inside the clip. The last pulse starts at
                // (pulses-1)*0.042 s and lasts 0.016 s, so with 3 pulses a chirp needs 0.1 s and
                // nothing wraps across the loop seam.
                while (t0 + (v.pulses - 1) * 0.042f + 0.016f < 11.98f)
                {
                    if (rng.NextDouble() > 0.10) // 10% of ticks withheld: stagger, not unison
                    {
                        // The pitch is jittered ±0.6% per chirp.
                        float hz = v.hz * (1f + (float)(rng.NextDouble() - 0.5) * 0.012f);
                        float amp = v.amp * (0.85f + 0.15f * (float)rng.NextDouble());
                        for (int p = 0; p < v.pulses; p++)
                        {
                            int start = (int)((t0 + p * 0.042f) * rate);
                            // 705 samples at 44100 Hz is 16 ms, matching the 0.016 used in the
                            // loop bound.
                            int len = 705; // 16 ms tick
                            float a = amp * (p == 0 ? 0.8f : 1f);
                            for (int s = 0; s < len && start + s < sampleCount; s++)
                            {
                                // x runs 0..1 across the tick, so the Hann envelope starts and
                                // ends at zero and ticks don't click.
                                float x = (float)s / (len - 1);
                                float env = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * x); // Hann
                                float w = 2f * Mathf.PI * hz * s / rate;
                                float tone = (Mathf.Sin(w) + 0.12f * Mathf.Sin(2f * w)) * env * a;
                                left[start + s] += tone * vol;
                                right[start + s] += tone * vor;
                            }
                        }
                    }
                    // The interval is jittered ±7% per chirp, so the voices drift out of phase.
                    t0 += v.interval * (1f + (float)(rng.NextDouble() - 0.5) * 0.14f);
                }
            }
            // One shared scale keeps the stereo balance intact.
            float peak = 0.000001f;
            for (int i = 0; i < sampleCount; i++)
            {
                peak = Mathf.Max(peak, Mathf.Abs(left[i]), Mathf.Abs(right[i]));
            }
            float scale = 0.40f / peak;
            var data = new float[sampleCount * 2];
            for (int i = 0; i < sampleCount; i++)
            {
                data[i * 2] = left[i] * scale;
                data[i * 2 + 1] = right[i] * scale;
            }
            // The length is per channel, while data holds interleaved L,R pairs, twice as many
            // floats.
            AudioClip clip = AudioClip.Create("CricketLoop", sampleCount, 2, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

    }
}
