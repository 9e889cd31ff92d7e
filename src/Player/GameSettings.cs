/*
 * Keeps player preferences in static fields backed by Unity PlayerPrefs. Sensitivity, volume, name
 * and preset are read together on the first access to any of them, ambience is read on its own
 * first get, and graphics is read from PlayerPrefs on every get. Setters clamp where a range
 * applies and write the value back at once. Volume and graphics also push their value to the audio
 * listener or the render pipeline, and a startup hook applies both before the first scene loads.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace WeedGame.Player
{
    /// <summary>Persisted client preferences: mouse look, volume, player name, preset, ambience and graphics.</summary>
    public static class GameSettings
    {
        const string SensKey = "weedgame.sensitivity";
        const string VolumeKey = "weedgame.volume";
        const string NameKey = "weedgame.name";
        const string PresetKey = "weedgame.preset";
        /// <summary>
        /// Set by the first Load so later accesses skip PlayerPrefs; the field initialisers below
        /// hold only until then.
        /// </summary>
        static bool loaded;
        static float mouseSensitivity = 1f;
        const string AmbienceKey = "weedgame.ambience";
        const string GraphicsKey = "weedgame.graphics";
        static float volume = 0.8f;
        static string playerName = string.Empty;
        static int preset;
        /// <summary>
        /// A negative value means the setting has not been read yet; the Ambience getter then loads
        /// the saved value, defaulting to 0.5.
        /// </summary>
        static float ambience = -1f;

        static void Load()
        {
            // Each setter also calls Load first, so a later lazy load cannot overwrite a value
            // that was just set.
            if (loaded) return;
            loaded = true;
            mouseSensitivity = PlayerPrefs.GetFloat(SensKey, 1f);
            volume = PlayerPrefs.GetFloat(VolumeKey, 0.8f);
            playerName = PlayerPrefs.GetString(NameKey, string.Empty);
            preset = PlayerPrefs.GetInt(PresetKey, 0);
        }

        public static float MouseSensitivity
        {
            get { Load(); return mouseSensitivity; }
            // Clamped to 0.2–3 before saving, so setting 5 stores and returns 3.
            set { Load(); mouseSensitivity = Mathf.Clamp(value, 0.2f, 3f); PlayerPrefs.SetFloat(SensKey, mouseSensitivity); }
        }

        public static float Volume
        {
            get { Load(); return volume; }
            // Assigning the listener here makes the change audible without a separate ApplyVolume
            // call.
            set { Load(); volume = Mathf.Clamp01(value); PlayerPrefs.SetFloat(VolumeKey, volume); AudioListener.volume = volume; }
        }

        public static string PlayerName
        {
            get { Load(); return playerName; }
            // A null name is stored as an empty string, so the getter never returns null.
            set { Load(); playerName = value ?? string.Empty; PlayerPrefs.SetString(NameKey, playerName); }
        }

        public static int Preset
        {
            get { Load(); return preset; }
            // Stored as given, with no range check.
            set { Load(); preset = value; PlayerPrefs.SetInt(PresetKey, preset); }
        }

        /// <summary>Ambience blend, 0 to 1.</summary>
        public static float Ambience
        {
            get { if (ambience < 0f) ambience = PlayerPrefs.GetFloat(AmbienceKey, 0.5f); return ambience; }
            set { ambience = Mathf.Clamp01(value); PlayerPrefs.SetFloat(AmbienceKey, ambience); }
        }

        /// <summary>Graphics preset 0 = Low (cheap shadows, 85% scale), 1 = Medium, 2 = High.</summary>
        public static int Graphics
        {
            // Not cached: each get reads PlayerPrefs and returns 2 (High) when nothing is saved.
            get { Load(); return PlayerPrefs.GetInt(GraphicsKey, 2); }
            // Clamps to 0–2 before saving, then pushes the new level to the render pipeline at
            // once.
            set { PlayerPrefs.SetInt(GraphicsKey, Mathf.Clamp(value, 0, 2)); ApplyGraphics(); }
        }

        /// <summary>Apply the saved preferences once at startup.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ApplyOnStartup()
        {
            ApplyGraphics();
            ApplyVolume();
        }

        public static void ApplyGraphics()
        {
            var urp = UniversalRenderPipeline.asset;
            if (urp == null) return;
            // Low also drops MSAA to one sample and renders at 85% scale; any value other than 0
            // or 1 uses the High settings.
            switch (Graphics)
            {
                case 0: urp.shadowDistance = 35f; urp.msaaSampleCount = 1; urp.renderScale = 0.85f; break;
                case 1: urp.shadowDistance = 60f; urp.msaaSampleCount = 2; urp.renderScale = 1f; break;
                default: urp.shadowDistance = 80f; urp.msaaSampleCount = 4; urp.renderScale = 1f; break;
            }
        }

        public static void ApplyVolume() => AudioListener.volume = Volume;
    }
}
