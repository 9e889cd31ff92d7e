// Stand-in for Unity's Shader, Material and MaterialPropertyBlock: named properties and keywords held as data.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        const string UrpSurface = "_BaseColor _BaseMap _Color _MainTex _Cull _Surface _Blend _SrcBlend _DstBlend _ZWrite _Cutoff _AlphaClip ";
        // The built-in shaders the code names; the game's own shaders join from its .shader placeholder files (AddShipped).
        static readonly Dictionary<string, string> known = new Dictionary<string, string>
        {
            ["Universal Render Pipeline/Lit"] = UrpSurface + "_Smoothness _Metallic _EmissionColor _EmissionMap _BumpMap _OcclusionMap _SpecColor _ReceiveShadows",
            ["Universal Render Pipeline/Simple Lit"] = UrpSurface + "_Smoothness _SpecColor _EmissionColor _EmissionMap _BumpMap _ReceiveShadows",
            ["Universal Render Pipeline/Unlit"] = UrpSurface,
            ["Universal Render Pipeline/Particles/Unlit"] = UrpSurface + "_EmissionColor _EmissionMap",
            ["Universal Render Pipeline/Particles/Lit"] = UrpSurface + "_EmissionColor _EmissionMap _Smoothness _Metallic",
            ["Standard"] = "_Color _MainTex _Glossiness _Metallic _EmissionColor _EmissionMap _BumpMap _Mode _SrcBlend _DstBlend _ZWrite",
            ["Sprites/Default"] = "_MainTex _Color",
            ["UI/Default"] = "_MainTex _Color",
            ["GUI/Text Shader"] = "_MainTex _Color",
            ["Skybox/Procedural"] = "_SunSize _AtmosphereThickness _SkyTint _GroundColor _Exposure",
        };
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        HashSet<string> props;

        Shader() { }

        public static Shader Find(string name)
        {
            lock (found)
            {
                if (name == null || !known.TryGetValue(name, out var list)) return null;
                if (!found.TryGetValue(name, out var s) || s == null)
                    found[name] = s = new Shader { name = name, props = new HashSet<string>(list.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)) };
                return s;
            }
        }

        // Registers the game's shaders shipped as .shader files embedded in its assembly: the name and property names.
        internal static void AddShipped(System.Reflection.Assembly game)
        {
            foreach (string res in game.GetManifestResourceNames())
            {
                if (!res.EndsWith(".shader")) continue;
                using var reader = new System.IO.StreamReader(game.GetManifestResourceStream(res));
                string text = reader.ReadToEnd();
                var m = System.Text.RegularExpressions.Regex.Match(text, "Shader\\s+\"([^\"]+)\"");
                if (!m.Success) continue;
                var props = System.Text.RegularExpressions.Regex.Matches(text, "(_\\w+)\\s*\\(");
                lock (found) known[m.Groups[1].Value] = string.Join(" ", System.Linq.Enumerable.Select(props, p => p.Groups[1].Value));
            }
        }

        /// <summary>
        /// IDs count up from 0 in the order names are first asked for, so their values depend on
        /// call order and need not equal Unity's.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) { id = idNames.Count; idNames.Add(name); ids[name] = id; }
                return id;
            }
        }

        internal static string NameOf(int id) { lock (ids) return id >= 0 && id < idNames.Count ? idNames[id] : "#" + id; }
        internal bool Has(string property) => props.Contains(property);
        internal bool IsUrp => name.StartsWith("Universal Render Pipeline/");
    }

    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            props = new Dictionary<string, object>(source.props);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        string MainColor => shader != null && shader.IsUrp ? "_BaseColor" : "_Color";
        string MainTex => shader != null && shader.IsUrp ? "_BaseMap" : "_MainTex";
        public Color color { get => props.TryGetValue(MainColor, out var c) ? (Color)c : Color.white; set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }

        public bool HasProperty(string name) => props.ContainsKey(name) || (shader != null && shader.Has(name));
        public void SetColor(string name, Color value) => props[name] = value;
        public void SetColor(int id, Color value) => SetColor(Shader.NameOf(id), value);
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetFloat(int id, float value) => SetFloat(Shader.NameOf(id), value);
        public float GetFloat(string name) => props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetVector(string name, Vector4 value) => props[name] = value;
        public void SetVector(int id, Vector4 value) => SetVector(Shader.NameOf(id), value);
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture GetTexture(string name) => props.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
    }
}
