/*
 * Static builders for the 3D table props. Materials come from JobKit, and text meshes get a depth
 * material swap. Cards are thin boxes with rank and suit text. ArcSlab produces annular-sector
 * meshes that are cached by a string key and assembled face by face through Quad into MeshLists.
 * SetGlow recolours a renderer through one shared property block, and Chips builds a cosmetic disc
 * stack.
 */
using System.Collections.Generic;
using UnityEngine;
using WeedGame.Avatar;
using WeedGame.Interaction.Jobs;
using WeedGame.World;

namespace WeedGame.Casino
{
    /// <summary>
    /// Procedural props for the games: felt, cards, chips, arc slabs. Shared cached meshes for
    /// arcs, property-block colour rebinds for glow.
    /// </summary>
    public static class CasinoProps
    {
        public static readonly Color FeltGreen = new Color(0.05f, 0.36f, 0.20f);
        public static readonly Color FeltWine = new Color(0.36f, 0.06f, 0.14f);
        public static readonly Color Wood = new Color(0.36f, 0.19f, 0.09f);
        public static readonly Color Brass = new Color(0.86f, 0.66f, 0.30f);
        public static readonly Color Cream = new Color(0.95f, 0.92f, 0.84f);

        public static Material Felt(bool vip) => JobKit.Mat(vip ? FeltWine : FeltGreen, 0.05f);
        public static Material WoodMat => JobKit.Mat(Wood, 0.55f);
        public static Material BrassMat => JobKit.Metal(Brass, 0.75f);

        public static TextMesh Text(Transform parent, string text, Vector3 pos, Vector3 euler,
            float size, Color color)
        {
            var tm = JobKit.Text(parent, text, pos, euler, size, color);
            // When DepthMaterial returns null, the text keeps whatever material JobKit.Text gave
            // it.
            var depth = SignTextFix.DepthMaterial(tm.font);
            if (depth != null) tm.GetComponent<MeshRenderer>().sharedMaterial = depth;
            return tm;
        }

        /// <summary>Card node: paper face with rank and suit glyph (or a back inlay).</summary>
        public static Transform Card(Transform parent, byte card, Vector3 pos, float yaw, bool faceUp = true)
        {
            var t = JobKit.Node(parent, "Card", pos, new Vector3(0, yaw, 0));
            // An empty slot (Cards.None) renders as a back even when faceUp is true.
            bool back = !faceUp || card == Cards.None;
            // The paper is 0.0024 thick and centred at half that height, so it rests on the node's
            // origin. The inlay at 0.0026 sits just above the paper top.
            JobKit.Box(t, "Paper", JobKit.Mat(back ? new Color(0.62f, 0.12f, 0.15f) : new Color(0.97f, 0.96f, 0.92f),
                0.30f), new Vector3(0, 0.0012f, 0), new Vector3(0.063f, 0.0024f, 0.088f), default);
            if (back)
            {
                JobKit.Box(t, "Inlay", JobKit.Mat(new Color(0.78f, 0.25f, 0.25f), 0.30f),
                    new Vector3(0, 0.0026f, 0), new Vector3(0.05f, 0.0006f, 0.075f), default);
                return t;
            }
            var ink = Cards.Ink(card);
            // The glyphs sit at 0.0027, above the paper top, and the 90-degree X rotation lays the
            // text flat facing up.
            Text(t, Cards.RankNames[Cards.Rank(card)], new Vector3(-0.018f, 0.0027f, 0.028f),
                new Vector3(90, 0, 0), 0.022f, ink);                                     // corner rank
            Text(t, Cards.SuitGlyphs[Cards.Suit(card)], new Vector3(0.004f, 0.0027f, -0.008f),
                new Vector3(90, 0, 0), 0.04f, ink);                                      // big suit glyph
            return t;
        }

        /// <summary>
        /// These are parallel per-vertex lists, so v, n and uv must always grow together. The t
        /// list holds indices into them.
        /// </summary>
        struct MeshLists { public List<Vector3> v, n; public List<Vector2> uv; public List<int> t; }

        /// <summary>Flat annular-sector slab with side walls; end caps unless it's a full circle.</summary>
        public static Mesh ArcSlab(float rIn, float rOut, float a0, float a1, float height, int seg = 32)
        {
            // Radii and height are keyed to three decimals and angles to one. Two calls with a0 =
            // 10.04 and a0 = 10.01 both format as 10.0 and share one mesh.
            string key = string.Format("casino_arc_{0:F3}_{1:F3}_{2:F1}_{3:F1}_{4:F3}_{5}", rIn, rOut, a0, a1, height, seg);
            return PartBuilder.Cached(key, () =>
            {
                var s = new MeshLists { v = new List<Vector3>(), n = new List<Vector3>(), uv = new List<Vector2>(), t = new List<int>() };
                // Each segment adds top, bottom and outer wall quads. It adds an inner wall only
                // when rIn exceeds 0.001, so rIn = 0 gives a solid pie wedge.
                for (int i = 0; i < seg; i++)
                {
                    // Angles are in degrees. For a0 = 0, a1 = 90 and seg = 32, each segment spans
                    // 2.8125 degrees.
                    float ca = Mathf.Lerp(a0, a1, i / (float)seg), cb = Mathf.Lerp(a0, a1, (i + 1) / (float)seg);
                    Quad(s, Pt(rIn, ca, height), Pt(rOut, ca, height), Pt(rOut, cb, height), Pt(rIn, cb, height), Vector3.up);
                    Quad(s, Pt(rIn, ca, 0), Pt(rOut, ca, 0), Pt(rOut, cb, 0), Pt(rIn, cb, 0), Vector3.down);
                    // The wall normal is taken at the segment's mid angle, so the walls are
                    // flat-shaded per segment.
                    Vector3 outN = Pt(1, (ca + cb) * 0.5f, 0);
                    Quad(s, Pt(rOut, ca, 0), Pt(rOut, cb, 0), Pt(rOut, cb, height), Pt(rOut, ca, height), outN);
                    if (rIn > 0.001f) Quad(s, Pt(rIn, ca, 0), Pt(rIn, cb, 0), Pt(rIn, cb, height), Pt(rIn, ca, height), -outN);
                }
                // End caps are built only for spans under 359.9 degrees. A full ring has no open
                // ends to close.
                if (a1 - a0 < 359.9f)
                {
                    // For a0 = 0 the radial direction is +z and this cross gives -x, facing
                    // against the sweep. The a1 cap's normal faces along the sweep.
                    Vector3 fwd = Vector3.Cross(Pt(1, a0, 0), Vector3.up), back = Vector3.Cross(Vector3.up, Pt(1, a1, 0));
                    Quad(s, Pt(rIn, a0, 0), Pt(rOut, a0, 0), Pt(rOut, a0, height), Pt(rIn, a0, height), fwd);
                    Quad(s, Pt(rIn, a1, 0), Pt(rOut, a1, 0), Pt(rOut, a1, height), Pt(rIn, a1, height), back);
                }
                var m = new Mesh { name = key };
                m.SetVertices(s.v); m.SetNormals(s.n); m.SetUVs(0, s.uv); m.SetTriangles(s.t, 0);
                m.RecalculateBounds();
                return m;
            });
        }

        /// <summary>
        /// The UVs are a top-down x/z projection, so wall quads get UVs that vary only
        /// horizontally. Both triangle orders split the quad along the p1-p3 diagonal.
        /// </summary>
        static void Quad(MeshLists s, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal)
        {
            int i = s.v.Count;
            s.v.Add(p0); s.v.Add(p1); s.v.Add(p2); s.v.Add(p3);
            for (int k = 0; k < 4; k++) s.n.Add(normal);
            s.uv.Add(new Vector2(p0.x, p0.z)); s.uv.Add(new Vector2(p1.x, p1.z));
            s.uv.Add(new Vector2(p2.x, p2.z)); s.uv.Add(new Vector2(p3.x, p3.z));
            // Triangle winding decides the face shown: pick the order whose geometric normal
            // agrees with the requested normal.
            if (Vector3.Dot(Vector3.Cross(p1 - p0, p3 - p0), normal) >= 0f)
            { s.t.Add(i); s.t.Add(i + 1); s.t.Add(i + 3); s.t.Add(i + 1); s.t.Add(i + 2); s.t.Add(i + 3); }
            else
            { s.t.Add(i); s.t.Add(i + 3); s.t.Add(i + 1); s.t.Add(i + 1); s.t.Add(i + 3); s.t.Add(i + 2); }
        }
        /// <summary>
        /// The angle runs from +z toward +x. For example, r = 2 and a = 90 give (2, y, 0).
        /// </summary>
        internal static Vector3 Pt(float r, float a, float y) => new Vector3(Mathf.Sin(a * Mathf.Deg2Rad) * r, y, Mathf.Cos(a * Mathf.Deg2Rad) * r);

        /// <summary>
        /// A single scratch block is reused by every call. Reading the renderer's current block
        /// first keeps the other properties already set on it.
        /// </summary>
        static MaterialPropertyBlock glowBlock;
        public static void SetGlow(Renderer r, Color c, float intensity = 1.4f)
        {
            if (r == null) return;
            if (glowBlock == null) glowBlock = new MaterialPropertyBlock();
            r.GetPropertyBlock(glowBlock);
            glowBlock.SetColor("_BaseColor", c);
            glowBlock.SetColor("_EmissionColor", c * intensity);
            r.SetPropertyBlock(glowBlock);
        }

        public static void ClearChildren(Transform t)
        {
            // Object.Destroy is deferred to the end of the frame, so the children still exist and
            // still count right after this returns.
            for (int i = t.childCount - 1; i >= 0; i--) Object.Destroy(t.GetChild(i).gameObject);
        }

        /// <summary>Little stack of chip discs summing to approximately `amount` (cosmetic only).</summary>
        public static Transform Chips(Transform parent, int amount, Vector3 pos)
        {
            var t = JobKit.Node(parent, "Chips", pos, default);
            // The stack is filled greedily from the largest value and capped at 14 discs. For 1260
            // it gives 1000, 100, 100, 25, 25 and 10. Any remainder past the cap is dropped, and
            // zero or negative amounts leave an empty node.
            int[] vals = { 1000, 500, 100, 25, 10, 5, 1 };
            float y = 0; int count = 0;
            foreach (int v in vals)
            {
                while (amount >= v && count < 14)
                {
                    amount -= v;
                    // Each disc is 0.0034 tall, centred half a height up, and stacked 0.0036
                    // apart, which leaves a 0.0002 gap between discs.
                    JobKit.Cyl(t, "Chip", JobKit.Mat(CasinoUI.ChipColor(v), 0.35f),
                        new Vector3(0, y + 0.0017f, 0), 0.019f, 0.0034f);
                    y += 0.0036f; count++;
                }
            }
            return t;
        }
    }
}
