using System;
using System.Threading.Tasks;
using UnityEngine;

namespace WeedGame.Audio
{
    /// <summary>
    /// Generates the shop radio's original lo-fi music — no downloaded or credited
    /// samples. Every track is composed in code: seventh-chord progressions, a
    /// root-and-fifth bass, soft sine keys with a few decaying partials, and gentle
    /// kick/snare/hat drums, then "tape-wobbled" at the end (slow amplitude wobble +
    /// low-pass + a touch of saturation, hiss and crackle) for the classic lo-fi
    /// sound. Rendering runs on a worker thread so switching tracks never stutters
    /// the game.
    /// </summary>
    public static class RadioMusic
    {
        /// <summary>
        /// Every index, length and clip in this file uses this rate. Changing it changes sample
        /// counts but not tempo or pitch.
        /// </summary>
        private const int Rate = 22050;

        /// <summary>
        /// Plain data read by both TrackSamples and Render. chords[k][0] is used as the bass root
        /// and the remaining entries as key voices.
        /// </summary>
        private struct TrackSpec
        {
            public string name;
            public float bpm;
            public int seed;
            public float swing;           // late-offbeat fraction of a beat, for the humanized lilt
            public int[][] chords;        // chord progression, MIDI note numbers
        }

        private static readonly TrackSpec[] Specs =
        {
            new TrackSpec
            {
                name = "Sunday Slow (lo-fi)", bpm = 72f, seed = 11, swing = 0.18f,
                chords = new[]
                {
                    new[] { 48, 55, 59, 64 }, // Cmaj7
                    new[] { 45, 52, 60, 64 }, // Am
                    new[] { 50, 57, 60, 65 }, // Dm7
                    new[] { 43, 55, 59, 65 }, // G7
                },
            },
            new TrackSpec
            {
                name = "Golden Hour (lo-fi)", bpm = 84f, seed = 23, swing = 0.22f,
                chords = new[]
                {
                    new[] { 41, 57, 60, 64 }, // Fmaj7
                    new[] { 40, 55, 59, 62 }, // Em7
                    new[] { 38, 53, 57, 60 }, // Dm7
                    new[] { 48, 55, 59, 64 }, // Cmaj7
                },
            },
            new TrackSpec
            {
                name = "Night Drive (lo-fi)", bpm = 64f, seed = 37, swing = 0.12f,
                chords = new[]
                {
                    new[] { 45, 52, 60, 67 }, // Am7
                    new[] { 41, 57, 60, 64 }, // Fmaj7
                    new[] { 48, 55, 60, 64 }, // C
                    new[] { 43, 55, 59, 62 }, // G
                },
            },
        };

        public static int TrackCount => Specs.Length;

        /// <summary>
        /// TrackName and StartTrack do not check index, so it must lie in 0..TrackCount-1 or the
        /// array access throws.
        /// </summary>
        public static string TrackName(int index) => Specs[index].name;

        /// <summary>Creates the track's clip and builds its samples on a worker thread.
        /// <paramref name="onRendered"/> receives the raw mono samples (-1..1) together
        /// with the returned clip once rendering finishes; it is invoked from the
        /// task continuation, not the main thread.</summary>
        public static AudioClip StartTrack(int index, Action<float[], AudioClip> onRendered)
        {
            var spec = Specs[index];
            int n = TrackSamples(spec);
            var clip = AudioClip.Create(spec.name, n, 1, Rate, false);
            // The clip is returned before any samples exist and nothing here writes to it. The
            // rendered buffer reaches the caller only through onRendered.
            Task.Run(() => Render(spec, n)).ContinueWith(task =>
            {
                // Reading Result on a faulted task throws, so the exception is checked first. On
                // failure it is only logged and onRendered is never called.
                if (task.Exception == null)
                    onRendered?.Invoke(task.Result, clip);
                else
                    Debug.LogWarning("[RadioMusic] render failed: " + task.Exception.GetBaseException().Message);
            });
            return clip;
        }

        /// <summary>
        /// Must count bars exactly as Render does, since Render fills a buffer of this length.
        /// Example: 72 bpm with 4 chords gives 8 bars × 4 beats × 0.833 s ≈ 26.7 s, about 588,000
        /// samples.
        /// </summary>
        private static int TrackSamples(TrackSpec spec)
        {
            float beatSeconds = 60f / spec.bpm;           // 4 beats per bar
            int bars = spec.chords.Length * 2;            // each chord plays 2 bars
            return Mathf.CeilToInt(bars * 4 * beatSeconds * Rate);
        }

        /// <summary>
        /// MIDI 69 is 440 Hz and each semitone is a factor of 2^(1/12), so MIDI 60 gives about
        /// 261.6 Hz.
        /// </summary>
        private static double Freq(int midi) => 440.0 * Math.Pow(2.0, (midi - 69) / 12.0);

        private static float[] Render(TrackSpec spec, int n)
        {
            var buf = new float[n];
            // One seeded generator feeds the melody, snare, hats and noise pass in a fixed order.
            // A seed reproduces a track only while the order and count of rng calls stay the same.
            var rng = new System.Random(spec.seed);
            double beat = 60.0 / spec.bpm;
            int bars = spec.chords.Length * 2;
            int[] pentatonic = { 0, 3, 5, 7, 10, 12, 15 }; // minor pentatonic intervals for the melody

            for (int bar = 0; bar < bars; bar++)
            {
                // bar % length walks the progression once and then repeats it, so each chord gets
                // two bars in total, not two consecutive bars.
                int[] chord = spec.chords[bar % spec.chords.Length];
                double barStart = bar * 4 * beat;

                // Keys: the upper chord tones, lightly strummed, three times per bar.
                int bass = chord[0];
                // Strums land on beat 0 and the swung offbeats near 1.5 and 2.5. The loop below
                // skips chord[0], which belongs to the bass, and each higher tone starts 14 ms
                // after the one before.
                double[] notes = { 0.0, 1.5 + spec.swing, 2.5 + spec.swing };
                for (int i = 0; i < notes.Length; i++)
                    for (int t = 1; t < chord.Length; t++)
                        AddKeys(buf, barStart + notes[i] * beat + t * 0.014, Freq(chord[t]),
                                beat * (i == 0 ? 2.2 : 1.1), 0.075);

                // Bass: root on the downbeat, late in the bar a fifth (every other bar) or the root again.
                AddBass(buf, barStart, Freq(bass - 12), beat * 1.9, 0.26);
                // Bass sits one octave below the chord root. On even bars the second note is a
                // fifth (+7 semitones) higher.
                AddBass(buf, barStart + (2.5 + spec.swing) * beat, Freq(bass - 12 + (bar % 2 == 0 ? 7 : 0)), beat * 1.2, 0.2);

                // Melody: sparser on the first pass through the progression, fuller afterwards.
                double density = bar < spec.chords.Length ? 0.28 : 0.4;
                for (int s = 0; s < 8; s++)
                {
                    if (rng.NextDouble() > density) continue;
                    // Melody notes lie 12 to 27 semitones above the root: +12 plus an interval of
                    // 0–15.
                    int midi = bass + 12 + pentatonic[rng.Next(pentatonic.Length)];
                    // Only odd eighths are delayed, by half the swing fraction. With swing 0.18 an
                    // offbeat lands 0.09 beat late.
                    double swing = (s % 2 == 1) ? spec.swing * 0.5 : 0.0;
                    AddKeys(buf, barStart + (s * 0.5 + swing) * beat, Freq(midi), beat * (0.7 + rng.NextDouble()), 0.06);
                }

                // Drums: kick on 1 and ~3, snare on 2 and 4, hats every eighth (swung).
                AddKick(buf, barStart, 0.55);
                AddKick(buf, barStart + (2.5 + spec.swing) * beat, 0.4);
                AddSnare(buf, barStart + 1 * beat, rng, 0.32);
                AddSnare(buf, barStart + 3 * beat, rng, 0.32);
                for (int s = 0; s < 8; s++)
                {
                    double swing = (s % 2 == 1) ? spec.swing * 0.5 : 0.0;
                    AddHat(buf, barStart + (s * 0.5 + swing) * beat, rng, (s % 2 == 0) ? 0.11 : 0.07);
                }
            }

            // Lo-fi sweetening pass: a one-pole low-pass (cassette rolloff), a slow
            // ~0.4 Hz amplitude wobble (tape wow), vinyl crackle, tape hiss and a
            // whisper of tanh saturation. This is what makes raw synthesized tones
            // read as lo-fi.
            double lp = 0.0;
            // Starting just above zero keeps the division below finite even for an all-silent
            // buffer.
            float peak = 0.0001f;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double v = buf[i];
                lp += (v - lp) * 0.28;                                  // ~1.2 kHz low-pass
                v = lp * (0.94 + 0.06 * Math.Sin(2 * Math.PI * 0.4 * t)); // wow
                // At 22050 Hz, a 0.0006 chance per sample averages about 13 pops per second.
                if (rng.NextDouble() < 0.0006) v += (rng.NextDouble() * 2 - 1) * 0.06; // crackle pop
                v += (rng.NextDouble() * 2 - 1) * 0.004;                // tape hiss
                // tanh also keeps every sample inside -1..1 before normalisation.
                v = Math.Tanh(v * 1.4);                                 // soft saturation
                buf[i] = (float)v;
                peak = Math.Max(peak, Math.Abs(buf[i]));
            }
            // Scales the loudest sample to exactly 0.7, however dense the track is.
            float norm = 0.7f / peak;
            for (int i = 0; i < n; i++) buf[i] *= norm;

            return buf;
        }

        private static void Add(float[] buf, int index, double value)
        {
            // Indices past either end wrap around, so note tails that run beyond the last sample
            // sound at the start and the track loops without a cut. Example: n + 5 lands on 5, and
            // -3 lands on n - 3.
            index = ((index % buf.Length) + buf.Length) % buf.Length;
            buf[index] += (float)value;
        }

        private static void AddKeys(float[] buf, double start, double freq, double duration, double velocity)
        {
            int i0 = (int)(start * Rate);
            int n = (int)(duration * Rate);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                // Three factors: an 11 ms attack (1/90 s), a decay whose rate is stretched for
                // notes longer than 0.3 s, and an 83 ms fade that reaches zero at duration, so
                // notes stop without a click.
                double env = Math.Min(1.0, t * 90.0) * Math.Exp(-t * 3.4 / Math.Max(0.3, duration)) * Math.Min(1.0, (duration - t) * 12.0);
                if (env <= 0) continue;
                double phase = 2 * Math.PI * freq * t;
                // Sine body + a decaying octave, a fainter third harmonic and a short
                // inharmonic partial near the seventh for a glassy electric-piano attack.
                double value = Math.Sin(phase) + 0.34 * Math.Sin(2 * phase) * Math.Exp(-t * 6.0)
                             + 0.10 * Math.Sin(3 * phase) * Math.Exp(-t * 9.0)
                             + 0.05 * Math.Sin(7.02 * phase) * Math.Exp(-t * 16.0);
                Add(buf, i0 + i, value * env * velocity);
            }
        }

        private static void AddBass(float[] buf, double start, double freq, double duration, double velocity)
        {
            int i0 = (int)(start * Rate);
            int n = (int)(duration * Rate);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                // Same shape with an 8 ms attack, a fixed decay and a 67 ms fade at the end.
                double env = Math.Min(1.0, t * 120.0) * Math.Exp(-t * 2.2) * Math.Min(1.0, (duration - t) * 15.0);
                if (env <= 0) continue;
                double phase = 2 * Math.PI * freq * t;
                Add(buf, i0 + i, (Math.Sin(phase) + 0.25 * Math.Sin(2 * phase)) * env * velocity);
            }
        }

        private static void AddKick(float[] buf, double start, double velocity)
        {
            int i0 = (int)(start * Rate);
            int n = (int)(0.32 * Rate);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                // Pitch sweeps from ~139 Hz down to 44 Hz.
                double phase = 2 * Math.PI * (44.0 * t + 2.96875 * (1.0 - Math.Exp(-32.0 * t)));
                // By the end of the 0.32 s length, exp(-11t) has fallen to about 3%.
                Add(buf, i0 + i, Math.Sin(phase) * Math.Exp(-t * 11.0) * velocity);
            }
        }

        private static void AddSnare(float[] buf, double start, System.Random rng, double velocity)
        {
            int i0 = (int)(start * Rate);
            int n = (int)(0.22 * Rate);
            double lp = 0.0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                // Differenced noise (a crude high-pass) for the snap, plus a short
                // 185 Hz tone for the body.
                double raw = rng.NextDouble() * 2 - 1;
                double ring = raw - lp;
                lp = raw;
                double value = ring * 0.5 * Math.Exp(-t * 24.0) + Math.Sin(2 * Math.PI * 185.0 * t) * 0.35 * Math.Exp(-t * 32.0);
                Add(buf, i0 + i, value * velocity);
            }
        }

        private static void AddHat(float[] buf, double start, System.Random rng, double velocity)
        {
            int i0 = (int)(start * Rate);
            int n = (int)(0.05 * Rate);
            double lp = 0.0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double raw = rng.NextDouble() * 2 - 1; // noise high-passed (difference of consecutive)
                double hp = raw - lp;
                lp = raw;
                // By the end of the 50 ms length, exp(-85t) is down to about 1.4%.
                Add(buf, i0 + i, hp * Math.Exp(-t * 85.0) * velocity);
            }
        }
    }
}
