/*
 * Builds materials on one shader and hands back the same instance for the same request. Each
 * public factory maps to Make with a kind number from 0 to 4, an optional texture, a color and two
 * floats. Make keys its cache on all five values and rebuilds only entries that are missing or
 * have been destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeedGame.Avatar
{
    /// <summary>The shared material set of the code-built art, one material per kind and
    /// parameters.</summary>
    public static class AvatarMaterials
    {
        /// <summary>
        /// Colors and floats compare exactly, so two requests differing in the last digit of a
        /// channel get separate materials.
        /// </summary>
        static readonly Dictionary<(int, Texture, Color, float, float), Material> cache = new Dictionary<(int, Texture, Color, float, float), Material>();
        static Shader shader;

        public static Material Get(Color c, float smooth) => Make(0, null, c, smooth, 0f);
        public static Material Metal(Color c, float smooth, float metallic) => Make(1, null, c, smooth, metallic);
        public static Material Emissive(Color c, float intensity) => Make(2, null, c, intensity, 0f);
        public static Material Glass(Color c) => Make(3, null, c, 0.9f, 0f);
        public static Material Textured(Texture tex, Color tint, float smooth, float metal) => Make(4, tex, tint, smooth, metal);

        static Material Make(int kind, Texture tex, Color c, float a, float b)
        {
            var key = (kind, tex, c, a, b);
            if (cache.TryGetValue(key, out var m) && m != null) return m;
            // The shader is looked up on the first Make and kept for every later one.
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
            m = new Material(shader) { name = "Avatar" + kind };
            m.color = c;
            m.SetColor("_BaseColor", c);
            if (tex != null) m.mainTexture = tex;
            // Kind 2 is emissive, with a the intensity; the others take smoothness and metallic.
            if (kind == 2) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * a); }
            else { m.SetFloat("_Smoothness", a); m.SetFloat("_Metallic", b); }
            // Kind 3 is Glass: 3000 is Unity's transparent queue, so glass draws after opaque
            // parts.
            if (kind == 3) m.renderQueue = 3000;
            // Storing under the key also replaces an entry whose material had been destroyed.
            return cache[key] = m;
        }
    }
}
