/*
 * Synthesizes short mono sound effects at runtime from noise, sines and envelopes, and plays them
 * through a small pool of reused AudioSources. Get caches clips by name. On a miss, Generate tries
 * JobSound, then CasinoSound, then its own switch, and falls back to a silent clip with a warning.
 * Make and MakeLoop render a generator delegate sample by sample, passing time t in seconds and
 * progress p from 0 up toward 1. Play and PlayAt take a voice from NextSource, set 2D or 3D
 * positioning, and hand off to Configure, which fetches the clip and starts it. All state is
 * static and shared, including the seeded random generator, so the noise baked into a clip depends
 * on the order in which clips are first generated.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeedGame.Audio
{
	/// <summary>
	/// Procedural sound effects - no external audio files, no licensing risk.
	/// Every clip is synthesized at runtime from noise + sine + envelopes.
	/// </summary>
	public static class GameAudio
	{
		/// <summary>
		/// Rate for every generated clip; a 0.1 s clip holds 2205 samples.
		/// </summary>
		private const int SampleRate = 22050;
		/// <summary>
		/// Number of voices that can sound at once; a thirteenth overlapping sound takes over a
		/// busy voice.
		/// </summary>
		private const int PoolSize = 12;
		/// <summary>
		/// Keyed by sound name; an entry whose clip has been destroyed compares equal to null under
		/// Unity's operator and is rebuilt in Get.
		/// </summary>
		private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
		/// <summary>
		/// Fixed seed; Noise and the random pops and bubbles all draw from it, so each generated
		/// clip advances the sequence for the next one.
		/// </summary>
		private static readonly System.Random rng = new System.Random(1337);
		/// <summary>
		/// Built lazily in NextSource and rebuilt if its first voice has been destroyed.
		/// </summary>
		private static AudioSource[] pool;
		/// <summary>
		/// Round-robin index, advanced only when every voice is busy.
		/// </summary>
		private static int nextSource;

		// helpers -------------------------------------------------------------
		private static AudioClip CasinoSound(string name)
		{
			// Returns null for names it does not know, so Generate falls through to its own
			// switch; cases that use filters declare their state inside braces so each clip's
			// filter starts at zero.
			switch (name)
			{
				case "horn": return Make(name, 3.2f, delegate(float t, float p)
				{
					// Linear attack over 0.25 s, then from 2.3 s an exponential decay at rate 4.5;
					// at t = 2.8 the gain is e^-2.25, about 0.105.
					float atk = Mathf.Clamp01(t / 0.25f) * (t > 2.3f ? Mathf.Exp(-(t - 2.3f) * 4.5f) : 1f);
					// Vibrato of plus or minus 0.4 percent at 4.5 Hz; 6.2831855 is 2π.
					float wob = 1f + 0.004f * Mathf.Sin(t * 6.2831855f * 4.5f);
					float val = 0f;
					for (int h = 1; h <= 8; h++)
					{
						// Eight harmonics of two fundamentals a fifth apart (116 and 174 Hz); the
						// weight is 0.77 for h = 1 and falls to about 0.13 for h = 8.
						float amp = 1f / (h * 0.9f + 0.4f);
						val += Sin(116f * h * wob, t) * amp + Sin(174f * h * wob, t) * amp * 0.7f;
					}
					return val * atk * 0.13f;
				});
				case "chip": { float hp = 0f, prev = 0f; return Make(name, 0.09f, delegate(float t, float p)
				{
					float n = Noise();
					// One-pole high-pass: the difference of successive noise samples plus 0.6
					// feedback leaves only the bright part of the noise, for a sharp click.
					hp = n - prev + hp * 0.6f;
					prev = n;
					return (hp * 0.35f + Sin(3100f, t) * 0.25f + Sin(4700f, t) * 0.12f) * Decay(t, 60f);
				}); }
				case "chips": return Make(name, 0.32f, delegate(float t, float p)
				{
					float val = 0f;
					for (int k = 0; k < 4; k++)
					{
						// Four clicks begin at 0, 0.067, 0.11 and 0.177 s; odd k gets an extra
						// 0.012 s so the spacing is uneven.
						float tt = t - k * 0.055f - (k % 2) * 0.012f;
						if (tt < 0f) { continue; }
						val += (Sin(2900f + k * 310f, tt) * 0.3f + Noise() * 0.18f) * Decay(tt, 55f);
					}
					return val * 0.8f;
				});
				case "card": { float hp = 0f, prev = 0f, lp = 0f; return Make(name, 0.13f, delegate(float t, float p)
				{
					float n = Noise();
					// High-pass followed by the low-pass below yields band-limited noise, and the
					// envelope gives it a 10 ms attack.
					hp = n - prev + hp * 0.7f;
					prev = n;
					lp += (hp - lp) * 0.45f;
					float env = Mathf.Clamp01(t / 0.01f) * Decay(t, 28f);
					return lp * env * 0.5f;
				}); }
				case "slot_spin": { float lp = 0f; return MakeLoop(name, 1f, delegate(float t, float p)
				{
					// tl is the phase within each of 18 ticks per second, and tl / 18 is the
					// seconds since that tick began, so every tick restarts the 2400 Hz ping at
					// zero phase.
					float tl = (t * 18f) % 1f;
					lp += (Noise() - lp) * 0.08f;
					return Sin(2400f, tl / 18f) * Mathf.Exp(-tl * 22f) * 0.22f + lp * 0.18f;
				}); }
				case "reel_stop": { float lp = 0f; return Make(name, 0.18f, delegate(float t, float p)
				{
					lp += (Noise() - lp) * 0.3f;
					// The body frequency slides from 240 to 120 Hz with p, while the 2000 Hz click
					// decays much faster (rate 80) than the whole sound (rate 22).
					return (Sin(Mathf.Lerp(240f, 120f, p), t) * 0.5f + lp * 0.25f + Sin(2000f, t) * 0.15f * Decay(t, 80f)) * Decay(t, 22f);
				}); }
				case "slot_win":
				{
					// The array is captured by the closure; each note starts 0.09 s after the
					// previous one, and the 2.01x partial beats slightly against the harmonic.
					float[] notes = new float[] { 784f, 988f, 1175f, 1568f };
					return Make(name, 1.1f, delegate(float t, float p)
					{
						float val = 0f;
						for (int k = 0; k < notes.Length; k++)
						{
							float tt = t - k * 0.09f;
							if (tt < 0f) { continue; }
							val += (Sin(notes[k], tt) + 0.4f * Sin(notes[k] * 2.01f, tt)) * Decay(tt, 4.5f);
						}
						return val * 0.16f;
					});
				}
				case "jackpot":
				{
					float[] notes = new float[] { 523f, 659f, 784f, 1047f, 1319f, 1568f, 2093f };
					return Make(name, 3.4f, delegate(float t, float p)
					{
						float val = 0f;
						for (int k = 0; k < 18; k++)
						{
							float tt = t - k * 0.12f;
							if (tt < 0f) { continue; }
							// Eighteen strikes, 0.12 s apart, pick notes by (k * 3) % 7, giving 0,
							// 3, 6, 2, 5, 1, 4 and repeating; since 3 and 7 share no factor, all
							// seven notes recur every seven strikes.
							float freq = notes[(k * 3) % notes.Length];
							val += (Sin(freq, tt) + 0.35f * Sin(freq * 3.01f, tt)) * Decay(tt, 3.2f);
						}
						// Coin rattle is amplitude-modulated by sin(60t) and fades linearly to
						// nothing with p.
						float coins = Noise() * 0.05f * (0.5f + 0.5f * Mathf.Sin(t * 60f)) * (1f - p);
						// Final 0.6 s fade-out; at t = 3.1 the gain is 0.5.
						return (val * 0.09f + coins) * Mathf.Clamp01((3.4f - t) / 0.6f);
					});
				}
				case "roulette_spin": { float lp = 0f; return MakeLoop(name, 2f, delegate(float t, float p)
				{
					lp += (Noise() - lp) * 0.12f;
					float tl = (t * 11f) % 1f;
					// Low-passed rumble swells at 3 Hz, plus 11 decaying ticks per second.
					return lp * 0.3f * (0.8f + 0.2f * Mathf.Sin(t * Mathf.PI * 2f * 3f)) + Sin(1800f, tl / 11f) * Mathf.Exp(-tl * 30f) * 0.05f;
				}); }
				case "ball_drop":
				{
					return Make(name, 1.1f, delegate(float t, float p)
					{
						float val = 0f;
						float tt = 0f;
						// Eight bounces whose gaps shrink by 0.7 each time start at 0, 0.2, 0.34,
						// 0.438, 0.507 s and so on, converging toward 0.667 s. Each later bounce
						// is 90 Hz lower and 10 percent quieter, so the eighth plays at 0.3 gain.
						float gap = 0.2f;
						for (int b = 0; b < 8; b++)
						{
							float lt = t - tt;
							if (lt >= 0f)
							{
								val += (Sin(2600f - b * 90f, lt) * 0.3f + Noise() * 0.12f) * Decay(lt, 70f) * (1f - b * 0.1f);
							}
							tt += gap;
							gap *= 0.7f;
						}
						return val;
					});
				}
				case "shuffle": { float hp = 0f, prev = 0f; return Make(name, 0.7f, delegate(float t, float p)
				{
					// 42 riffle bursts per second, each a decaying high-passed noise pulse, shaped
					// by a half-sine over the whole clip.
					float tl = (t * 42f) % 1f;
					float n = Noise();
					hp = n - prev + hp * 0.5f;
					prev = n;
					float env = Mathf.Sin(p * Mathf.PI);
					return hp * Mathf.Exp(-tl * 9f) * env * 0.35f;
				}); }
			}
			return null;
		}
		/// <summary>
		/// Generated clips are cached, including the silent placeholder for unknown names, so the
		/// warning in Generate appears once per name; a null name throws from the dictionary
		/// lookup.
		/// </summary>
		public static AudioClip Get(string name)
		{
			AudioClip clip;
			if (clips.TryGetValue(name, out clip) && clip != null)
			{
				return clip;
			}
			clip = Generate(name);
			clips[name] = clip;
			return clip;
		}

		/// <summary>
		/// Non-spatial playback; the position is reset because the voice may last have been used by
		/// PlayAt.
		/// </summary>
		public static void Play(string name, float volume = 1f, float pitch = 1f)
		{
			AudioSource src = NextSource();
			if (src == null) { return; }
			src.transform.position = Vector3.zero;
			src.spatialBlend = 0f;
			Configure(src, name, volume, pitch);
		}

		/// <summary>
		/// Fully 3D: full volume within 2 units, falling linearly to silence at 30.
		/// </summary>
		public static void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f)
		{
			AudioSource src = NextSource();
			if (src == null) { return; }
			src.transform.position = position;
			src.spatialBlend = 1f;
			src.minDistance = 2f;
			src.maxDistance = 30f;
			src.rolloffMode = AudioRolloffMode.Linear;
			Configure(src, name, volume, pitch);
		}

		/// <summary>
		/// Stopping first cuts off whatever a reused voice was still playing before its clip is
		/// replaced.
		/// </summary>
		private static void Configure(AudioSource source, string name, float volume, float pitch)
		{
			AudioClip clip = Get(name);
			if (clip == null) { return; }
			source.Stop();
			source.clip = clip;
			source.volume = volume;
			source.pitch = pitch;
			source.Play();
		}

		private static AudioSource NextSource()
		{
			// Builds the pool when it is missing or its first voice is gone; the holder survives
			// scene loads, and playOnAwake is off so voices sound only when Configure calls Play.
			if (pool == null || pool[0] == null)
			{
				GameObject holder = new GameObject("GameAudio");
				Object.DontDestroyOnLoad(holder);
				pool = new AudioSource[PoolSize];
				for (int i = 0; i < PoolSize; i++)
				{
					GameObject voice = new GameObject("Voice" + i);
					voice.transform.SetParent(holder.transform, false);
					pool[i] = voice.AddComponent<AudioSource>();
					pool[i].playOnAwake = false;
				}
			}
			// Prefers the lowest-numbered idle voice.
			for (int i = 0; i < PoolSize; i++)
			{
				if (!pool[i].isPlaying) { return pool[i]; }
			}
			// All voices are busy, so the next one in rotation is taken over and its sound is cut
			// off.
			nextSource = (nextSource + 1) % PoolSize;
			return pool[nextSource];
		}

		// DSP primitives ------------------------------------------------------
		private static float Noise() { return (float)(rng.NextDouble() * 2.0 - 1.0); }
		/// <summary>
		/// Sine of a given frequency in Hz at time t in seconds.
		/// </summary>
		private static float Sin(float freq, float t) { return Mathf.Sin(2f * Mathf.PI * freq * t); }
		/// <summary>
		/// e^(-rate·t); with rate 60, at 0.05 s the value is e^-3, about 0.05.
		/// </summary>
		private static float Decay(float t, float rate) { return Mathf.Exp(-t * rate); }

		private static AudioClip Make(string name, float seconds, System.Func<float, float, float> gen)
		{
			// Length rounds up, so 0.09 s gives 1985 samples; the generator is called once per
			// sample in order, which lets stateful filters in the closures advance one step per
			// sample, and p never reaches 1.
			int length = Mathf.CeilToInt(seconds * SampleRate);
			float[] data = new float[length];
			for (int i = 0; i < length; i++)
			{
				float t = i / (float)SampleRate;
				float p = i / (float)length;
				data[i] = Mathf.Clamp(gen(t, p), -1f, 1f);
			}
			// tiny fade in/out to avoid clicks
			int fade = Mathf.Min(96, length / 4);
			for (int i = 0; i < fade; i++)
			{
				float f = i / (float)fade;
				data[i] *= f;
				data[length - 1 - i] *= f;
			}
			// Mono and not streamed; SetData uploads all samples at once.
			AudioClip clip = AudioClip.Create(name, length, 1, SampleRate, false);
			clip.SetData(data, 0);
			return clip;
		}

		private static AudioClip MakeLoop(string name, float seconds, System.Func<float, float, float> gen)
		{
			int length = Mathf.CeilToInt(seconds * SampleRate);
			// Extra samples rendered past the loop point; for a 1 s loop this is min(5512, 3675) =
			// 3675, about 0.17 s. p exceeds 1 in this overrun because it is still divided by
			// length.
			int extra = Mathf.Min(length / 4, SampleRate / 6);
			float[] source = new float[length + extra];
			for (int i = 0; i < source.Length; i++)
			{
				source[i] = gen(i / (float)SampleRate, i / (float)length);
			}
			// crossfade tail into head so the loop is seamless
			float[] data = new float[length];
			for (int i = 0; i < length; i++) { data[i] = source[i]; }
			for (int i = 0; i < extra; i++)
			{
				float f = i / (float)extra;
				// At i = 0 the head takes the overrun sample that directly follows the last kept
				// sample, and by i = extra it is back to the original; the wrap point therefore
				// continues the rendered stream without a jump.
				data[i] = source[length + i] * (1f - f) + source[i] * f;
			}
			// Clamping happens after the blend; unlike Make, no edge fade is applied because the
			// ends are meant to join.
			for (int i = 0; i < length; i++) { data[i] = Mathf.Clamp(data[i], -1f, 1f); }
			AudioClip clip = AudioClip.Create(name, length, 1, SampleRate, false);
			clip.SetData(data, 0);
			return clip;
		}

		// Sound definitions ---------------------------------------------------
		private static AudioClip Generate(string name)
		{
			// The job sounds are checked first, then the casino sounds, so a name appearing in an
			// earlier switch shadows any later case with the same name.
			AudioClip job = JobSound(name);
			if (job != null) { return job; }
			AudioClip casino = CasinoSound(name);
			if (casino != null) { return casino; }
			// A fresh variable on each call, so every clip's filter starts at zero; one-pole
			// updates move lp a fixed fraction toward the input, and a larger fraction gives a
			// brighter sound.
			float lp = 0f; // reusable one-pole lowpass state
			switch (name)
			{
				case "click":
					return Make(name, 0.06f, delegate(float t, float p)
					{
						return Sin(1400f, t) * Decay(t, 90f) * 0.5f;
					});
				case "bell":
					return Make(name, 0.9f, delegate(float t, float p)
					{
						// two inharmonic bells
						float val = 0f;
						for (int k = 0; k < 2; k++)
						{
							float tt = t - k * 0.16f;
							if (tt < 0f) { continue; }
							// Inharmonic partials at 2350, 3620 and 5410 Hz decay at increasing
							// rates, so the highest dies first; the second strike enters 0.16 s
							// after the first.
							val += (Sin(2350f, tt) + 0.55f * Sin(3620f, tt) * Decay(tt, 9f) + 0.3f * Sin(5410f, tt) * Decay(tt, 14f)) * Decay(tt, 5.5f);
						}
						return val * 0.22f;
					});
				case "bike_tick":
				{
					return Make(name, 0.05f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.5f;
						return (lp * 0.6f + Sin(2100f, t) * 0.25f) * Decay(t, 70f);
					});
				}
				case "pop":
					return Make(name, 0.16f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.2f;
						return (Sin(Mathf.Lerp(190f, 65f, p), t) * 0.55f + lp * 0.25f) * Decay(t, 26f);
					});
				case "chime":
					return Make(name, 0.7f, delegate(float t, float p)
					{
						return (Sin(880f, t) + 0.5f * Sin(1320f, t) + 0.25f * Sin(1760f, t)) * Decay(t, 6f) * 0.3f;
					});
				case "cash":
					return Make(name, 0.5f, delegate(float t, float p)
					{
						float note1 = Sin(988f, t) * Decay(t, 9f);
						// The second note begins at 0.08 s; its decay is measured from its own
						// start, while its phase still runs from t.
						float note2 = t > 0.08f ? Sin(1319f, t) * Decay(t - 0.08f, 7f) : 0f;
						return (note1 + note2) * 0.35f;
					});
				case "success":
					return Make(name, 0.8f, delegate(float t, float p)
					{
						float val = Sin(523f, t) * Decay(t, 5f); // C
						if (t > 0.1f) { val += Sin(659f, t) * Decay(t - 0.1f, 5f); } // E
						if (t > 0.2f) { val += Sin(784f, t) * Decay(t - 0.2f, 4f); } // G
						return val * 0.28f;
					});
				case "error":
					return Make(name, 0.28f, delegate(float t, float p)
					{
						// The sign of the 110 Hz sine makes a square-wave buzz, layered with a
						// sine a fifth above at 165 Hz.
						return Mathf.Sign(Sin(110f, t)) * 0.25f * Decay(t, 9f) + Sin(165f, t) * 0.15f * Decay(t, 9f);
					});
				case "phone":
					return Make(name, 0.55f, delegate(float t, float p)
					{
						// two-tone ringing burst
						float a = Sin(880f, t) * Decay(t, 8f);
						float b = t > 0.16f ? Sin(1174f, t) * Decay(t - 0.16f, 7f) : 0f;
						return (a + b) * 0.3f;
					});
				case "grind":
				{
					return Make(name, 0.16f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.35f;
						return lp * Decay(t, 18f) * 1.4f + Sin(90f, t) * Decay(t, 25f) * 0.2f;
					});
				}
				case "sprinkle":
					return Make(name, 0.4f, delegate(float t, float p)
					{
						float env = Mathf.Sin(p * Mathf.PI);
						return Noise() * env * 0.16f * (0.6f + 0.4f * Mathf.Sin(t * 90f));
					});
				case "roll":
					return Make(name, 0.45f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.18f;
						float env = Mathf.Sin(p * Mathf.PI);
						return lp * env * (0.7f + 0.3f * Mathf.Sin(t * 60f)) * 1.1f;
					});
				case "lick":
					return Make(name, 0.2f, delegate(float t, float p)
					{
						// wet squishy smear: lowpass noise with a wobble
						lp += (Noise() - lp) * Mathf.Lerp(0.5f, 0.07f, p);
						float env = Decay(t, 16f) * (0.55f + 0.45f * Mathf.Sin(t * 75f));
						return lp * env * 1.1f;
					});
				case "lighter":
				{
					return Make(name, 0.6f, delegate(float t, float p)
					{
						// Two striker bursts (0 to 0.03 s and 0.09 to 0.11 s) precede a low-passed
						// flame that decays from 0.11 s.
						float click = t < 0.03f || (t > 0.09f && t < 0.11f) ? Noise() * 0.6f : 0f;
						lp += (Noise() - lp) * 0.5f;
						float flame = t > 0.11f ? lp * Decay(t - 0.11f, 4f) * 0.35f : 0f;
						return click + flame;
					});
				}
				case "inhale":
				{
					// The filter objects are created outside the delegate, so one instance of each
					// processes every sample of the clip.
					AmbientAudio.Biquad air = AmbientAudio.Biquad.BandPass(3400f, 0.9f, SampleRate);
					AmbientAudio.Biquad body = AmbientAudio.Biquad.BandPass(1500f, 1.4f, SampleRate);
					return Make(name, 1.25f, delegate(float t, float p)
					{
						float n = Noise();
						// Rises over 0.16 s and falls over the last 0.4 s; at t = 1.05 the gain is
						// 0.5.
						float env = Mathf.Clamp01(t / 0.16f) * Mathf.Clamp01((1.25f - t) / 0.4f);
						// With a per-sample chance of 0.0012, about 26 random specks per second
						// occur at 22050 Hz.
						float strain = rng.NextDouble() < 0.0012 ? Noise() * 0.18f : 0f;
						return (air.Process(n) * 0.28f + body.Process(n) * 0.1f) * env + strain * env;
					});
				}
				case "exhale":
				{
					AmbientAudio.Biquad lips = AmbientAudio.Biquad.BandPass(1300f, 0.8f, SampleRate);
					AmbientAudio.Biquad hiss = AmbientAudio.Biquad.BandPass(3800f, 1f, SampleRate);
					return Make(name, 1.4f, delegate(float t, float p)
					{
						float n = Noise();
						// 50 ms attack, decay rate 2.4, and a 10 percent flutter.
						float env = Mathf.Clamp01(t / 0.05f) * Decay(t, 2.4f) * (0.9f + 0.1f * Mathf.Sin(t * 31f));
						return (lips.Process(n) * 0.55f + hiss.Process(n) * 0.22f) * env;
					});
				}
				case "bubble":
					return Make(name, 2.4f, delegate(float t, float p)
					{
						float val = 0f;
						for (int k = 0; k < 22; k++)
						{
							// 22 bubbles start about 0.095 s apart, with jitter (k*37 % 11) *
							// 0.006 s. Each lasts 0.16 s and rises in pitch by up to 80 percent.
							// For k = 1 it starts at 0.169 s at 480 Hz, since 61 % 17 = 10.
							float tt = t - (0.05f + k * 0.095f + (k * 37 % 11) * 0.006f);
							if (tt < 0f || tt > 0.16f) { continue; }
							float freq = 220f + (k * 61 % 17) * 26f;
							val += Sin(freq * (1f + tt * 5f), tt) * Decay(tt, 26f) * 0.55f;
						}
						lp += (Noise() - lp) * 0.06f;
						// A quarter-sine rise that reaches 1 near p = 0.91, scaled down by (1 -
						// p/2).
						float env = Mathf.Sin(Mathf.Clamp01(p * 1.1f) * Mathf.PI * 0.5f) * (1f - p * 0.5f);
						return val + lp * env * 0.9f;
					});
				case "crackle":
					return Make(name, 0.6f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.6f;
						float env = Mathf.Sin(p * Mathf.PI);
						// Per-sample pop chance of 0.0022, roughly 48 pops per second.
						float pops = rng.NextDouble() < 0.0022 ? Noise() * 0.7f : 0f;
						return lp * 0.06f * env + pops;
					});
				case "flick":
					return Make(name, 0.07f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.3f;
						return lp * Decay(t, 60f) * 0.8f;
					});
				case "cough":
					return Make(name, 0.75f, delegate(float t, float p)
					{
						float val = 0f;
						for (int k = 0; k < 3; k++)
						{
							float tt = t - k * 0.2f;
							if (tt < 0f) { continue; }
							// The shared filter is stepped once for every cough already started,
							// so after 0.4 s it advances three times per sample.
							lp += (Noise() - lp) * 0.3f;
							val += (lp * 1.2f + Sin(140f - k * 15f, tt) * 0.4f) * Decay(tt, 22f);
						}
						return val * 0.6f;
					});
				case "growl":
				{
					AmbientAudio.Biquad churn = AmbientAudio.Biquad.BandPass(260f, 1.2f, SampleRate);
					return Make(name, 0.9f, delegate(float t, float p)
					{
						float val = 0f;
						for (int k = 0; k < 5; k++)
						{
							// Five grunts with jittered starts. Each rises 700 Hz per second
							// within a 0.14 s half-sine window. For k = 1 the base is 230 Hz,
							// since 47 % 5 = 2.
							float tt = t - (0.05f + k * 0.15f + (k * 29 % 7) * 0.012f);
							if (tt < 0f || tt > 0.14f) { continue; }
							float freq = 170f + (k * 47 % 5) * 30f + tt * 700f;
							val += Sin(freq, tt) * Mathf.Sin((tt / 0.14f) * Mathf.PI) * 0.35f;
						}
						float env = Mathf.Sin(p * Mathf.PI);
						return val + churn.Process(Noise()) * 0.5f * env;
					});
				}
				case "step":
					return Make(name, 0.12f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.22f;
						return (lp * 0.9f + Sin(70f, t) * 0.4f) * Decay(t, 38f);
					});
				case "sit":
					return Make(name, 0.25f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.15f;
						return (Sin(85f, t) * 0.6f + lp * 0.5f) * Decay(t, 16f);
					});
				case "door":
					return Make(name, 0.5f, delegate(float t, float p)
					{
						// latch click + soft creak
						float click = t < 0.03f ? Noise() * 0.5f * (1f - t / 0.03f) : 0f;
						float creak = 0f;
						if (t > 0.12f)
						{
							float tt = t - 0.12f;
							lp += (Noise() - lp) * 0.12f;
							creak = (Sin(80f, tt) * 0.55f + lp * 0.4f) * Decay(tt, 14f);
						}
						return click + creak;
					});
				case "pickup":
					return Make(name, 0.12f, delegate(float t, float p)
					{
						return Sin(Mathf.Lerp(300f, 620f, p), t) * Decay(t, 20f) * 0.4f;
					});
				case "drop":
					return Make(name, 0.18f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.2f;
						return (Sin(110f, t) * 0.5f + lp * 0.5f) * Decay(t, 22f);
					});
				case "munch":
					return Make(name, 0.6f, delegate(float t, float p)
					{
						float val = 0f;
						for (int k = 0; k < 3; k++)
						{
							float tt = t - k * 0.17f;
							if (tt < 0f) { continue; }
							val += Noise() * Decay(tt, 45f) * 0.7f;
						}
						return val;
					});
				case "message":
					return Make(name, 0.3f, delegate(float t, float p)
					{
						float a = Sin(1046f, t) * Decay(t, 14f);
						float b = t > 0.09f ? Sin(1568f, t) * Decay(t - 0.09f, 12f) : 0f;
						return (a + b) * 0.22f;
					});
				case "chirp":
					return Make(name, 0.22f, delegate(float t, float p)
					{
						float freq = Mathf.Lerp(2400f, 3800f, p) + 300f * Mathf.Sin(t * 70f);
						float env = Mathf.Sin(p * Mathf.PI) * (0.5f + 0.5f * Mathf.Sin(t * 55f));
						return Sin(freq, t) * env * 0.25f;
					});
				case "pour":
				{
					return Make(name, 0.9f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * Mathf.Lerp(0.3f, 0.12f, p);
						float env = Mathf.Sin(Mathf.Clamp01(p * 1.08f) * Mathf.PI) * (0.6f + 0.4f * Mathf.Sin(t * 33f + Mathf.Sin(t * 9f) * 3f));
						return lp * env * 1.3f + Sin(300f + 400f * Mathf.Abs(Mathf.Sin(t * 6f)), t) * env * 0.03f;
					});
				}
				case "rain":
				{
					float lp2 = 0f;
					return Make(name, 8f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.22f;
						lp2 += (lp - lp2) * 0.35f;
						// Linear ramps over the first and last 10 percent; at p = 0.05 the gain is
						// 0.5.
						float env = Mathf.Min(1f, Mathf.Min(p, 1f - p) * 10f);
						return (lp2 * 2.6f + lp * 0.3f) * (0.8f + 0.2f * Mathf.Sin(t * 1.1f)) * env * 0.5f;
					});
				}
				case "thunder":
				{
					return Make(name, 3.2f, delegate(float t, float p)
					{
						// A very slow low-pass (0.04) leaves only rumble; the min(1, 12t) attack
						// reaches full level after about 83 ms.
						lp += (Noise() - lp) * 0.04f;
						float decay = Decay(t, 1.1f) * Mathf.Min(1f, t * 12f);
						float rumble = Sin(48f + 10f * Mathf.Sin(t * 3f), t) * 0.4f;
						return (lp * 3.2f + rumble) * decay * 0.9f;
					});
				}
				case "shutter":
					return Make(name, 0.16f, delegate(float t, float p)
					{
						float flip = Noise() * Decay(t, 60f) * 0.6f;
						float close = t > 0.07f ? Noise() * Decay(t - 0.07f, 70f) * 0.5f : 0f;
						return flip + close + Sin(1800f, t) * Decay(t, 120f) * 0.12f;
					});
				case "reel":
				{
					// ratchet clicks while winding in
					return Make(name, 0.5f, delegate(float t, float p)
					{
						// Noise is gated on for 12 percent of each 1/26 s cycle, so the filter
						// rings only around each ratchet click.
						float clicks = (t * 26f) % 1f < 0.12f ? 1f : 0f;
						lp += (Noise() * clicks - lp) * 0.4f;
						return lp * 0.9f + Sin(700f, t) * clicks * 0.05f;
					});
				}
				case "splash":
					return Make(name, 0.5f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * Mathf.Lerp(0.5f, 0.1f, p);
						return lp * Decay(t, 7f) * 1.2f + Sin(220f - 120f * p, t) * Decay(t, 10f) * 0.15f;
					});
				case "cast":
					return Make(name, 0.5f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.2f;
						float env = Mathf.Sin(Mathf.Clamp01(p * 1.6f) * Mathf.PI) * 0.5f;
						return lp * env * 0.9f;
					});
				case "giggle":
					return Make(name, 0.8f, delegate(float t, float p)
					{
						// Five chuckles of 0.15 s each, with silence after 0.75 s. Each chuckle is
						// 45 Hz lower and 12 percent quieter than the last. Scaling the phase by
						// 1.15 ends each window at about 87 percent of its slot, leaving a short
						// gap.
						float chuckle = Mathf.Repeat(t / 0.15f, 1f);
						int index = Mathf.FloorToInt(t / 0.15f);
						if (index > 4) { return 0f; }
						float f = (620f - index * 45f) * (1f + 0.06f * Mathf.Sin(t * 60f));
						float env = Mathf.Sin(Mathf.Clamp01(chuckle * 1.15f) * Mathf.PI) * (1f - index * 0.12f);
						lp += (Noise() - lp) * 0.3f;
						return (Sin(f, t) * 0.5f + Sin(f * 2.02f, t) * 0.2f + lp * 0.12f) * env * 0.55f;
					});
				case "hum":
					return MakeLoop(name, 6f, delegate(float t, float p)
					{
						// The pulse periods of 3 s and 2 s, and every partial frequency, complete
						// whole cycles in the 6 s loop (220 Hz gives 1320 cycles), so the loop
						// wraps in phase even before the crossfade.
						float pulse = 0.8f + 0.2f * Mathf.Sin(2f * Mathf.PI * t / 3f);
						float val = Sin(220f, t) * 0.32f + Sin(277.5f, t) * 0.2f + Sin(330f, t) * 0.22f + Sin(440f, t) * 0.08f * pulse + Sin(110f, t) * 0.06f;
						return val * (0.85f + 0.15f * Mathf.Sin(2f * Mathf.PI * t / 2f)) * 0.5f;
					});
				case "achievement":
					return Make(name, 1.2f, delegate(float t, float p)
					{
						float val = Sin(784f, t) * Decay(t, 5f);
						if (t > 0.11f) { val += Sin(1047f, t) * Decay(t - 0.11f, 5f); }
						if (t > 0.22f) { val += Sin(1319f, t) * Decay(t - 0.22f, 4f); }
						if (t > 0.34f) { val += Sin(1568f, t) * Decay(t - 0.34f, 3.2f); }
						return val * 0.2f;
					});
			}
			// Unknown names get a 0.05 s silent clip, which Get then caches like any other.
			Debug.LogWarning("[GameAudio] unknown sound: " + name);
			return Make(name, 0.05f, delegate(float t, float p) { return 0f; });
		}

		private static AudioClip JobSound(string name)
		{
			// Per-call filter state shared by whichever case runs; the method returns null for
			// names it does not handle.
			float lp = 0f, lp2 = 0f;
			switch (name)
			{
				case "sizzle":
					return Make(name, 0.7f, delegate(float t, float p)
					{
						float n = Noise();
						lp += (n - lp) * 0.25f;
						float bubble = rng.NextDouble() < 0.004 ? Noise() * 0.8f : 0f;
						// Noise minus its low-pass leaves the high band; the attack lasts 1/30 s,
						// and random pops occur about 88 times per second.
						return ((n - lp) * 0.35f + bubble) * Mathf.Min(1f, t * 30f) * Decay(t, 3.5f);
					});
				case "sizzle_loop":
					return MakeLoop(name, 3f, delegate(float t, float p)
					{
						float n = Noise();
						lp += (n - lp) * 0.25f;
						float bubble = rng.NextDouble() < 0.0025 ? Noise() * 0.6f : 0f;
						// The 1.5 s swell fits twice into the 3 s loop, so the modulation lines up
						// at the wrap.
						return (n - lp) * 0.2f * (0.8f + 0.2f * Mathf.Sin(t * Mathf.PI * 2f / 1.5f)) + bubble;
					});
				case "flip":
					return Make(name, 0.3f, delegate(float t, float p)
					{
						// The low-pass coefficient follows a sine hump over the first 71 percent
						// of the clip, brightening and then darkening the swish; the swish is
						// muted at 0.18 s, when the landing thump begins.
						lp += (Noise() - lp) * Mathf.Lerp(0.05f, 0.4f, Mathf.Sin(Mathf.Clamp01(p * 1.4f) * Mathf.PI));
						float thump = t > 0.18f ? (Noise() * 0.5f + Sin(160f, t) * 0.5f) * Decay(t - 0.18f, 40f) : 0f;
						return lp * 0.9f * (t < 0.18f ? 1f : 0f) + thump * 0.6f;
					});
				case "scrub":
				{
					return Make(name, 0.25f, delegate(float t, float p)
					{
						float n = Noise();
						lp += (n - lp) * 0.35f;
						lp2 += (lp - lp2) * 0.35f;
						// The difference between two cascaded low-passes acts as a band-pass, with
						// 110 rad/s tremolo.
						return (lp - lp2) * 2.2f * Mathf.Sin(p * Mathf.PI) * (0.7f + 0.3f * Mathf.Sin(t * 110f));
					});
				}
				case "crack":
					return Make(name, 0.35f, delegate(float t, float p)
					{
						float snap = Noise() * Decay(t, 80f) * 0.8f;
						float ring = (Sin(2870f, t) + 0.6f * Sin(4130f, t) + 0.3f * Sin(6020f, t)) * Decay(t, 22f) * 0.18f;
						return snap + ring;
					});
				case "clink":
					return Make(name, 0.3f, delegate(float t, float p)
					{
						float tone = (Sin(3150f, t) + 0.5f * Sin(4720f, t) + 0.25f * Sin(6300f, t)) * Decay(t, 26f) * 0.2f;
						return tone + Noise() * Decay(t, 200f) * 0.2f;
					});
				case "ratchet_loop":
				{
					return MakeLoop(name, 1f, delegate(float t, float p)
					{
						// The phase of 30 clicks per second is converted back to seconds since the
						// last click, then decays at rate 260, so each click fades by e^-1 in
						// about 3.8 ms.
						float click = Decay(Mathf.Repeat(t * 30f, 1f) / 30f, 260f);
						lp += (Noise() - lp) * 0.45f;
						return Sin(420f, t) * 0.12f + Sin(840f, t) * 0.05f + lp * click * 0.9f + Sin(180f, t) * click * 0.25f;
					});
				}
				case "tape":
					return Make(name, 0.55f, delegate(float t, float p)
					{
						float n = Noise();
						lp += (n - lp) * 0.5f;
						float buzz = 0.55f + 0.45f * Mathf.Sin(t * 6.2831855f * 70f);
						return (n - lp * 0.6f) * buzz * Mathf.Sin(Mathf.Clamp01(p * 1.2f) * Mathf.PI) * 0.35f;
					});
				case "scrape":
					return Make(name, 0.3f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.3f;
						return lp * Mathf.Sin(p * Mathf.PI) * 0.9f;
					});
				case "knock":
					return Make(name, 0.14f, delegate(float t, float p)
					{
						lp += (Noise() - lp) * 0.4f;
						return (Sin(210f, t) * 0.6f + lp * 0.6f) * Decay(t, 45f);
					});
				case "crunch":
					return Make(name, 0.4f, delegate(float t, float p)
					{
						float val = 0f;
						for (int k = 0; k < 5; k++)
						{
							float tt = t - k * 0.06f;
							if (tt < 0f) { continue; }
							val += Noise() * Decay(tt, 70f) * 0.5f;
						}
						return val;
					});
				case "mower_loop":
					return MakeLoop(name, 2f, delegate(float t, float p)
					{
						float engine = Sin(55f, t) * 0.08f + Sin(110f, t) * 0.3f + Sin(165f, t) * 0.22f + Sin(220f, t) * 0.14f + Sin(330f, t) * 0.07f;
						// The engine partials are multiples of 55 Hz and the rev wobble is 27.5
						// Hz; all complete whole cycles in the 2 s loop.
						float rev = 0.75f + 0.25f * Mathf.Sin(2f * Mathf.PI * 27.5f * t);
						float n = Noise();
						lp += (n - lp) * 0.3f;
						return engine * rev * 0.6f + (n - lp) * 0.07f;
					});
				case "trim_loop":
					return MakeLoop(name, 1f, delegate(float t, float p)
					{
						float engine = Sin(120f, t) * 0.3f + Sin(240f, t) * 0.25f + Sin(360f, t) * 0.18f + Sin(600f, t) * 0.08f;
						// |sin(2π·6t)| peaks 12 times per second, giving the trimmer's pulsing
						// rev.
						float rev = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(2f * Mathf.PI * 6f * t));
						float n = Noise();
						lp += (n - lp) * 0.4f;
						return engine * rev * 0.55f + (n - lp) * 0.08f * rev;
					});
				case "truck_loop":
					return MakeLoop(name, 2f, delegate(float t, float p)
					{
						float engine = Sin(80f, t) * 0.3f + Sin(120f, t) * 0.25f + Sin(160f, t) * 0.18f + Sin(240f, t) * 0.1f;
						float rev = 0.7f + 0.3f * Mathf.Sin(2f * Mathf.PI * 20f * t);
						float n = Noise();
						lp += (n - lp) * 0.12f;
						lp2 += (lp - lp2) * 0.12f;
						return engine * rev * 0.55f + (lp - lp2) * 0.9f;
					});
				case "brake":
					return Make(name, 0.9f, delegate(float t, float p)
					{
						float n = Noise();
						lp += (n - lp) * 0.3f;
						return (n - lp) * 0.4f * Mathf.Min(1f, t * 40f) * Decay(t, 3.2f);
					});
				case "dump":
				{
					return Make(name, 1.3f, delegate(float t, float p)
					{
						float val = 0f;
						for (int k = 0; k < 9; k++)
						{
							// Nine debris hits start at 0.1 + 0.07k + (k*37 % 5) * 0.012 s and
							// last up to 0.2 s; for k = 1 the start is 0.194 s. From 0.75 s, an
							// engine swell follows a half-sine that ends with the clip at 1.3 s.
							float start = 0.1f + k * 0.07f + (k * 37 % 5) * 0.012f;
							float tt = t - start;
							if (tt < 0f || tt >= 0.2f) { continue; }
							lp += (Noise() - lp) * 0.3f;
							val += (lp * 0.7f + Sin(120f + k * 17f, tt) * 0.3f) * Decay(tt, 30f);
						}
						float engine = t > 0.75f ? (Sin(95f, t) * 0.25f + Sin(143f, t) * 0.15f) * Mathf.Sin(Mathf.Clamp01((t - 0.75f) / 0.55f) * Mathf.PI) : 0f;
						return val * 0.8f + engine;
					});
				}
				case "meow":
					return Make(name, 0.65f, delegate(float t, float p)
					{
						// Pitch rises from 520 to 760 Hz over the first 35 percent, then falls to
						// 430 Hz, with a 2 percent vibrato.
						float pitch = p < 0.35f ? Mathf.Lerp(520f, 760f, p / 0.35f) : Mathf.Lerp(760f, 430f, (p - 0.35f) / 0.65f);
						pitch *= 1f + 0.02f * Mathf.Sin(t * 38f);
						float mouth = Mathf.Lerp(900f, 1900f, Mathf.Sin(Mathf.Clamp01(p * 1.3f) * Mathf.PI));
						float val = 0f;
						for (int h = 1; h <= 6; h++)
						{
							float freq = pitch * h;
							// Harmonics near the moving mouth centre are boosted by a Gaussian of
							// 700 Hz width, plus a 0.15/h floor. With pitch 760 and the mouth at
							// 1900, harmonic 2 at 1520 Hz gets about 0.745 + 0.075.
							float formant = Mathf.Exp(-Mathf.Pow((freq - mouth) / 700f, 2f)) + 0.15f / h;
							val += Sin(freq, t) * formant;
						}
						// The sine envelope ends slightly above zero, and the fade in Make brings
						// the last samples to silence.
						float env = Mathf.Min(1f, t * 25f) * Mathf.Sin(Mathf.Clamp01(p) * Mathf.PI * 0.95f + 0.05f);
						return val * env * 0.16f;
					});
			}
			return null;
		}
	}
}
