using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeedGame.World
{
    /// Text rendering helpers:
    /// - sign copy gets a depth-writing SignText material bound to its font atlas;
    /// - when a dynamic font atlas rebuilds, the atlas is rebound and the
    ///   affected text is requested again and redrawn after the frame's updates.
    public static class SignTextFix
    {
        /// <summary>
        /// One material per font, made by DepthMaterial; MaterialFor only looks up and never
        /// creates.
        /// </summary>
        static readonly Dictionary<Font, Material> materials = new Dictionary<Font, Material>();

        /// The WeedGame/SignText material for a font, bound to its atlas.
        public static Material MaterialFor(Font f)
        {
            return f != null && materials.TryGetValue(f, out var m) ? m : null;
        }
        static readonly HashSet<Font> pending = new HashSet<Font>();
        static Shader shader;
        static bool hooked;
        public static bool RefreshAfterRebuild = true;
        public static int RebuildsSeen;
        public static int RefreshesDone;

        [RuntimeInitializeOnLoadMethod]
        static void Apply()
        {
            // Runs once, after the first scene loads.
            var all = Object.FindObjectsByType<TextMesh>(FindObjectsInactive.Include);
            // Glyphs are requested before meshes are regenerated, so the atlas already holds them.
            RequestAll(all);
            foreach (var tm in all)
            {
                // Only text whose parent is named Sign_… gets the depth material.
                if (tm.transform.parent == null || !tm.transform.parent.name.StartsWith("Sign_")) continue;
                var depth = DepthMaterial(tm.font);
                if (depth != null) tm.GetComponent<MeshRenderer>().sharedMaterial = depth;
            }
            RegenerateAll(all, null);
        }

        /// Depth-writing SignText material for `f`, or null if unavailable.
        public static Material DepthMaterial(Font f)
        {
            if (f == null) return null;
            if (materials.TryGetValue(f, out var m) && m != null) return m;
            // The shader lookup is cached; if it is missing, every call returns null and no hook
            // is installed.
            if (shader == null) shader = Shader.Find("WeedGame/SignText");
            if (shader == null) return null;
            m = new Material(shader) { name = "SignText_" + f.name, mainTexture = f.material.mainTexture };
            materials[f] = m;
            // The rebuild hook and its relay are set up once, with the first material; the relay
            // survives scene loads and stays out of the hierarchy.
            if (!hooked)
            {
                hooked = true;
                Font.textureRebuilt += OnRebuilt;
                var relay = new GameObject("SignTextRefresher") { hideFlags = HideFlags.HideInHierarchy };
                Object.DontDestroyOnLoad(relay);
                relay.AddComponent<Refresher>();
            }
            return m;
        }

        static void OnRebuilt(Font f)
        {
            // Fonts without a sign material are ignored.
            if (!materials.TryGetValue(f, out var m) || m == null) return;
            RebuildsSeen++;
            m.mainTexture = f.material.mainTexture;
            if (RefreshAfterRebuild) pending.Add(f);
        }

        static void RequestAll(TextMesh[] all)
        {
            var byFont = new Dictionary<(Font, int, FontStyle), StringBuilder>();
            foreach (var tm in all)
            {
                if (tm.font == null || !tm.font.dynamic || string.IsNullOrEmpty(tm.text)) continue;
                // RequestCharactersInTexture takes a size and style, so text is grouped per font,
                // size and style; size 0 means the font's own size.
                var key = (tm.font, tm.fontSize > 0 ? tm.fontSize : tm.font.fontSize, tm.fontStyle);
                if (!byFont.TryGetValue(key, out var sb)) byFont[key] = sb = new StringBuilder();
                sb.Append(tm.text);
            }
            foreach (var kv in byFont) kv.Key.Item1.RequestCharactersInTexture(kv.Value.ToString(), kv.Key.Item2, kv.Key.Item3);
        }

        static void RegenerateAll(TextMesh[] all, HashSet<Font> fonts)
        {
            foreach (var tm in all)
                if (fonts == null || fonts.Contains(tm.font))
                {
                    var text = tm.text;
                    // Assigning a different value first makes the TextMesh rebuild its mesh
                    // against the current atlas.
                    tm.text = string.Empty;
                    tm.text = text;
                }
        }

        static void Refresh()
        {
            RefreshesDone++;
            var fonts = new HashSet<Font>(pending);
            pending.Clear();
            var all = Object.FindObjectsByType<TextMesh>(FindObjectsInactive.Include);
            RequestAll(all);
            // Requesting characters can rebuild the atlas again and re-queue fonts; those are
            // regenerated here too, and clearing keeps that from starting another refresh next frame.
            fonts.UnionWith(pending);
            pending.Clear();
            RegenerateAll(all, fonts);
        }

        class Refresher : MonoBehaviour
        {
            void LateUpdate()
            {
                // Runs after the frame's updates, before rendering.
                if (pending.Count > 0) Refresh();
            }
        }
    }
}
