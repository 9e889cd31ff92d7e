// Stand-in for Unity's Time, Application, Debug, Screen, Cursor, SystemInfo, Resources, LayerMask and Terrain: simulated, headless.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class Time
    {
        internal const double Step = 1.0 / 50;
        static double t, ut, ft, dt, udt, fdt = Step;
        internal static bool inFixed;

        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixed ? ft : t;
        public static float deltaTime => inFixed ? fixedDeltaTime : (float)dt;
        public static float unscaledTime => (float)ut;
        public static double unscaledTimeAsDouble => ut;
        public static float unscaledDeltaTime => (float)udt;
        public static float fixedDeltaTime { get => (float)fdt; set => fdt = Math.Max(1e-4, value); }
        public static int frameCount { get; private set; }

        internal static void Reset() { t = ut = ft = dt = udt = 0; fdt = Step; frameCount = 0; inFixed = false; }
        /// <summary>
        /// Each frame advances scaled and unscaled time by exactly one 0.02 s step, with no
        /// timeScale, whereas in Unity deltaTime follows the real frame time scaled by
        /// Time.timeScale.
        /// </summary>
        internal static void Advance() { frameCount++; udt = Step; ut += Step; dt = Step; t += dt; }
        internal static bool NextFixed()
        {
            if (ft + fdt > t + 1e-9) return false;
            ft += fdt;
            return true;
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>UNITY_PERSISTENT_DATA_PATH, read at each access (default ./SaveData); created when missing, as Unity's is.</summary>
        public static string persistentDataPath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                p = Path.GetFullPath(string.IsNullOrEmpty(p) ? Path.Combine(Directory.GetCurrentDirectory(), "SaveData") : p);
                Directory.CreateDirectory(p);
                return p;
            }
        }
        /// <summary>The game's version, from its build file (the game assembly's version), as Unity takes it from the project's settings.</summary>
        public static string version { get; internal set; } = "";

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { EngineHost.QuitRequested = true; EngineHost.ExitCode = exitCode; }

        internal static void Raise(string condition, string stack, LogType type)
        {
            try { logMessageReceived?.Invoke(condition, stack, type); } catch (Exception e) { Console.Error.WriteLine("logMessageReceived handler failed: " + e.Message); }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Emit(message, LogType.Log, "");
        public static void LogWarning(object message) => Emit(message, LogType.Warning, "");
        public static void LogError(object message) => Emit(message, LogType.Error, "");
        public static void LogException(Exception exception) => LogException(exception, null);
        /// <summary>
        /// The context argument is ignored here; in Unity it only ties the message to that object
        /// so the Editor can highlight it.
        /// </summary>
        public static void LogException(Exception exception, Object context) => Emit(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace ?? "");

        static void Emit(object message, LogType type, string stack)
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.WriteLine(text);
            else Console.Error.WriteLine(type + ": " + text + (stack.Length > 0 ? "\n" + stack : ""));
            Application.Raise(text, stack, type);
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        /// <summary>
        /// Width and height change at once here, whereas Unity applies a new resolution only after
        /// the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
        internal static void Reset() => SetResolution(1920, 1080, true);
    }

    public enum CursorLockMode { None = 0, Locked = 1 }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class SystemInfo
    {
        static string id;
        /// <summary>Stable per machine: a SHA-1 of the machine name.</summary>
        public static string deviceUniqueIdentifier => id ??= Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();
    }

    public static class Resources
    {
        static readonly Dictionary<string, Font> builtins = new Dictionary<string, Font>();
        /// <summary>The game ships no Resources assets: always null, callers fall back.</summary>
        public static T Load<T>(string path) where T : Object => null;
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            if (!builtins.TryGetValue(path, out var f) || !f) builtins[path] = f = new Font(Path.GetFileNameWithoutExtension(path));
            return f as T;
        }
    }

    public struct LayerMask
    {
        int mask;
        public int value { get => mask; set => mask = value; }
    }

    /// <summary>The scene has no terrain: activeTerrain is null and callers fall back.</summary>
    public sealed class Terrain : Behaviour
    {
        public static Terrain activeTerrain => null;
        public TerrainData terrainData { get; set; }
        /// <summary>
        /// Always 0 here, whereas Unity samples the terrain's heightmap at that x and z and returns
        /// the height relative to the terrain's position.
        /// </summary>
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }
    public sealed class TerrainData : Object
    {
        public Vector3 size { get; set; }
    }
}
