using System.Collections.Generic;
using UnityEngine;
using WeedGame.Economy;

namespace WeedGame.Avatar
{
    /// <summary>Buds, ground weed and crumbs, coloured by the strain's tint.</summary>
    public static class WeedModels
    {
        static readonly Vector3[] Tetra = { new Vector3(1f, 1f, 1f), new Vector3(1f, -1f, -1f), new Vector3(-1f, 1f, -1f), new Vector3(-1f, -1f, 1f) };

        /// <summary>The strain's weed material: green leaning to its tint.</summary>
        static Material StrainMat(string strain)
        {
            var c = Color.Lerp(new Color(0.33f, 0.56f, 0.22f), StrainDatabase.Get(strain ?? string.Empty).tintColor, 0.35f);
            c.a = 1f;
            return AvatarMaterials.Get(c, 0.3f);
        }

        /// <summary>A mesh of weed in the strain's colour, as a named child.</summary>
        public static Transform Place(Transform parent, string name, Mesh mesh, string strain, Vector3 pos, Quaternion rot, float scale)
        {
            var t = PartBuilder.Mesh(parent, name, mesh, StrainMat(strain), pos, default, Vector3.one * scale);
            t.localRotation = rot;
            return t;
        }

        /// <summary>A whole bud standing up from its base at the pivot: a core, calyxes around it
        /// and orange pistils.</summary>
        public static Transform BuildBud(Transform parent, string strain, int seed, float scale)
        {
            var t = PartBuilder.Pivot(parent, "Bud", Vector3.zero);
            var rng = new System.Random(seed * 7919 + 1);
            var m = StrainMat(strain);
            var pistil = AvatarMaterials.Get(new Color(0.9f, 0.5f, 0.2f), 0.3f);
            PartBuilder.Ell(t, "Core", m, new Vector3(0f, 0.018f, 0f), 0.011f, 0.018f, 0.011f);
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3f + R(rng), y = 0.006f + i * 0.0045f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                PartBuilder.Ell(t, "Calyx", m, dir * 0.009f + Vector3.up * y, 0.006f, 0.008f, 0.006f);
                if (i % 2 == 0) PartBuilder.Ell(t, "Pistil", pistil, dir * 0.013f + Vector3.up * (y + 0.004f), 0.0012f, 0.003f, 0.0012f);
            }
            t.localScale = Vector3.one * scale;
            return t;
        }

        /// <summary>The display model of a blend ("A" or "A+B"): one bud per strain.</summary>
        public static GameObject BuildDisplay(string blend)
        {
            var go = new GameObject("BudDisplay");
            JointId.Strains(blend, out var a, out var b);
            BuildBud(go.transform, a, 0, 1f).localPosition = new Vector3(b == null ? 0f : -0.012f, 0f, 0f);
            if (b != null) BuildBud(go.transform, b, 1, 0.9f).localPosition = new Vector3(0.012f, 0f, 0f);
            return go;
        }

        /// <summary>A low dome of count crumbs, radius wide and height high, on y = 0.</summary>
        public static Mesh GroundHeap(string strain, float radius, float height, int count, int seed)
            => PartBuilder.Cached($"heap{radius:0.#####}_{height:0.#####}_{count}_{seed}", () =>
            {
                var rng = new System.Random(seed + 11);
                var v = new List<Vector3>(); var t = new List<int>();
                for (int i = 0; i < count; i++)
                {
                    float a = R(rng) * Mathf.PI * 2f, d = Mathf.Sqrt(R(rng)) * radius;
                    var c = new Vector3(Mathf.Cos(a) * d, height * (1f - d / radius) * R(rng), Mathf.Sin(a) * d);
                    Crumb(v, t, c, radius * 0.06f, rng);
                }
                return Finish(v, t, "GroundHeap");
            });

        /// <summary>A rope of ground weed along +X over span, radius r0 to r1, cut into bins
        /// slices of count crumbs each; onPaper lifts it to rest on y = 0, else it is centred on
        /// the axis.</summary>
        public static Mesh[] GroundRope(string strain, float span, float r0, float r1, int bins, int count, int seed, bool onPaper)
        {
            var slices = new Mesh[bins];
            for (int i = 0; i < bins; i++)
            {
                int bin = i;
                slices[i] = PartBuilder.Cached($"rope{span:0.#####}_{r0:0.#####}_{r1:0.#####}_{bins}_{count}_{seed}_{bin}_{onPaper}", () =>
                {
                    var rng = new System.Random(seed * 131 + bin);
                    var v = new List<Vector3>(); var t = new List<int>();
                    for (int k = 0; k < count; k++)
                    {
                        float x = span * (bin + R(rng)) / bins, r = Mathf.Lerp(r0, r1, x / span);
                        float a = R(rng) * Mathf.PI * 2f, d = Mathf.Sqrt(R(rng)) * r;
                        Crumb(v, t, new Vector3(x, Mathf.Sin(a) * d + (onPaper ? r : 0f), Mathf.Cos(a) * d), r * 0.22f, rng);
                    }
                    return Finish(v, t, "GroundRope");
                });
            }
            return slices;
        }

        /// <summary>A small pinch of crumbs; variant picks one of a few shapes.</summary>
        public static Mesh Pinch(string strain, int variant)
            => PartBuilder.Cached("pinch" + variant, () =>
            {
                var rng = new System.Random(variant * 17 + 3);
                var v = new List<Vector3>(); var t = new List<int>();
                for (int i = 0; i < 6 + variant; i++)
                    Crumb(v, t, new Vector3(R(rng) - 0.5f, R(rng) - 0.5f, R(rng) - 0.5f) * 0.004f, 0.0012f, rng);
                return Finish(v, t, "Pinch");
            });

        /// <summary>Fractal value noise in 0..1, four octaves.</summary>
        public static float Fbm(float x, float y, int seed)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            for (int o = 0; o < 4; o++)
            {
                sum += amp * Noise(x, y, seed + o * 101);
                norm += amp;
                x *= 2f; y *= 2f; amp *= 0.5f;
            }
            return sum / norm;
        }

        static float Noise(float x, float y, int seed)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float fx = x - xi, fy = y - yi;
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(Mathf.Lerp(Hash(xi, yi, seed), Hash(xi + 1, yi, seed), fx),
                              Mathf.Lerp(Hash(xi, yi + 1, seed), Hash(xi + 1, yi + 1, seed), fx), fy);
        }

        static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + seed * 1442695041;
                h = (h ^ (h >> 13)) * 1274126177;
                return ((h ^ (h >> 16)) & 0xffffff) / 16777215f;
            }
        }

        static float R(System.Random rng) => (float)rng.NextDouble();

        /// <summary>One crumb: a randomly turned and stretched tetrahedron at c.</summary>
        static void Crumb(List<Vector3> v, List<int> t, Vector3 c, float r, System.Random rng)
        {
            int b = v.Count;
            var rot = Quaternion.Euler(R(rng) * 360f, R(rng) * 360f, R(rng) * 360f);
            foreach (var p in Tetra) v.Add(c + rot * p * (r * (0.6f + 0.6f * R(rng))));
            t.AddRange(new[] { b, b + 1, b + 2, b, b + 3, b + 1, b, b + 2, b + 3, b + 1, b + 3, b + 2 });
        }

        static Mesh Finish(List<Vector3> v, List<int> t, string name)
        {
            var m = new Mesh { name = name };
            m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }
}
