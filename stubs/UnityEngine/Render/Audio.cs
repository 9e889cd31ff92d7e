// Stand-in for Unity's audio: clips hold real sample arrays, sources play in simulated time, no sound is output.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        float[] data;
        internal PCMReaderCallback reader;

        AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null);
        /// <summary>
        /// The stream flag is ignored here: the reader is only kept for Pull, and the clip starts
        /// silent. Unity instead fills a non-streamed clip through the reader when the clip is
        /// created.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, reader = pcmreadercallback, data = new float[lengthSamples * channels] };

        /// <summary>Interleaved samples from offsetSamples (in sample frames); like Unity, a write past the end wraps round.</summary>
        public bool SetData(float[] values, int offsetSamples)
        {
            if (data.Length == 0) return false;
            lock (data) for (int i = 0; i < values.Length; i++) data[(offsetSamples * channels + i) % data.Length] = values[i];
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            if (data.Length == 0) return false;
            lock (data) for (int i = 0; i < values.Length; i++) values[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool playing;
        float t0, pos0, pitchValue = 1f;
        AnimationCurve rolloffCurve;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;

        // Clip seconds played, advancing with Time.time at |pitch| speed.
        float Pos => playing ? pos0 + (Time.time - t0) * Math.Abs(pitchValue) : pos0;
        float Length => clip != null ? clip.length : 0f;

        /// <summary>
        /// Time advances at |pitch| speed here, so a negative pitch plays forward, whereas Unity
        /// plays the clip backwards at a negative pitch.
        /// </summary>
        public float pitch { get => pitchValue; set { pos0 = Pos; t0 = Time.time; pitchValue = value; } }
        public bool isPlaying => playing && clip != null && (loop || Pos < Length);
        public float time
        {
            get { float p = Pos, l = Length; return l <= 0f ? 0f : loop ? p % l : Math.Min(p, l); }
            set { pos0 = value; t0 = Time.time; }
        }

        /// <summary>Starts from the set time; a source that is playing (or has finished) starts over.</summary>
        public void Play()
        {
            if (isPlaying || (playing && !loop)) pos0 = 0f;
            t0 = Time.time; playing = true;
        }
        public void Stop() { playing = false; pos0 = 0f; }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { if (type == AudioSourceCurveType.CustomRolloff) rolloffCurve = curve; }

        /// <summary>Streamed clips are pulled through their reader as Unity's mixer would, one frame's samples at a time.</summary>
        internal void Pull(float dt)
        {
            var c = clip;
            if (!isPlaying || c.reader == null) return;
            int frames = (int)Math.Round(dt * c.frequency * Math.Abs(pitchValue));
            if (frames > 0) c.reader(new float[frames * c.channels]);
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    /// <summary>No device unless a test sets StandInDevices; a recording fills a silent clip whose position advances with time.</summary>
    public static class Microphone
    {
        public static string[] StandInDevices;
        static AudioClip clip;
        static float started;
        static bool looping;

        public static string[] devices => StandInDevices ?? new string[0];

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (devices.Length == 0) return null;
            clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            started = Time.time; looping = loop;
            return clip;
        }

        public static void End(string deviceName) => clip = null;

        public static int GetPosition(string deviceName)
        {
            if (clip == null) return 0;
            int p = (int)((Time.time - started) * clip.frequency);
            return looping ? p % clip.samples : Math.Min(p, clip.samples);
        }
    }
}
