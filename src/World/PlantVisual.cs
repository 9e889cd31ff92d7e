/*
 * Builds and animates one plant on a farm tile from primitive parts plus a single shared
 * procedural leaf mesh. Create adds the component and calls BuildBase, which makes every part up
 * front: the mound, the sprout, the stem, a fixed pool of hidden leaves and a hidden cola. Later
 * Set calls then only toggle, place and scale those parts. Set looks up the strain tint only when
 * the strain id changes, and derives stem height, whorl count, leaf size and tilt, and cola size
 * from growth. Update adds a sway on its own.
 */
using System.Collections.Generic;
using UnityEngine;
using WeedGame.Avatar;
using WeedGame.Economy;

namespace WeedGame.World
{
    /// Procedural cannabis plant for a farm tile: a soil mound, a single stem
    /// with whorled leaves and a cola once it matures. Leaf and bud colours
    /// follow the strain's tint; sizes follow growth.
    public class PlantVisual : MonoBehaviour
    {
        /// <summary>
        /// Fixes the leaf pool at two leaves per whorl (16 objects), so Set can never show more
        /// whorls than this.
        /// </summary>
        const int MaxWhorls = 8;

        /// <summary>
        /// Shared by every plant; built on the first LeafMesh call and returned as-is afterwards.
        /// </summary>
        static Mesh leafMesh;

        // Seven blades fanned out from the stalk, each a strip of paired
        // vertices that narrows and droops toward its tip.
        static Mesh LeafMesh()
        {
            if (leafMesh != null) return leafMesh;
            // Angles are in degrees from the +Z axis and are mirrored, so the centre blade is the
            // longest (relative length 1) and the outer pair the shortest.
            float[] bladeAngles = { -80f, -52f, -26f, 0f, 26f, 52f, 80f };
            float[] bladeLengths = { 0.5f, 0.78f, 0.95f, 1f, 0.95f, 0.78f, 0.5f };
            var pos = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tri = new List<int>();
            for (int b = 0; b < bladeAngles.Length; b++)
            {
                float ang = bladeAngles[b] * Mathf.Deg2Rad;
                // o is the blade's unit direction in the XZ plane and side is o turned 90° about
                // Y, so for the 0° blade o is (0,0,1) and side is (1,0,0).
                Vector3 o = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                Vector3 side = new Vector3(o.z, 0f, -o.x);
                float len = bladeLengths[b] * 0.9f;
                // Half-width shrinks less than length: the centre blade gets 0.135, the outer
                // blades 0.135 * 0.775 ≈ 0.105.
                float hw = 0.135f * (0.55f + 0.45f * bladeLengths[b]);
                // Index of this blade's first vertex, so its triangles address only its own rings.
                int baseIndex = pos.Count;
                const int Rings = 6;
                // Seven rings give 14 vertices and 12 triangles per blade, 98 vertices in all.
                for (int r = 0; r <= Rings; r++)
                {
                    float p = r / (float)Rings;
                    // The sine argument runs from 0.02π to 0.98π rather than 0 to π, so base and
                    // tip keep a sliver of width instead of closing to a point.
                    float half = hw * Mathf.Pow(
                        Mathf.Sin(Mathf.PI * Mathf.Clamp01(p * 0.96f + 0.02f)), 0.75f)
                        * (1f - 0.25f * p);
                    // The 0.03 offset starts each blade just off the centre; the droop below sinks
                    // the centre blade's tip by 0.22 * 0.9 * 0.8 ≈ 0.158.
                    Vector3 centre = o * (p * len + 0.03f);
                    // the blade droops toward its tip
                    centre.y = -0.22f * p * p * len * 0.8f + 0.02f * Mathf.Sin(p * Mathf.PI);
                    // serrated edge: every other ring is a little narrower
                    float stepHalf = half * (r % 2 == 0 ? 1f : 0.86f);
                    // Vertices go in left-right pairs; the triangle loop relies on even offsets
                    // being left and odd offsets being right.
                    pos.Add(centre - side * stepHalf);
                    pos.Add(centre + side * stepHalf);
                    // Every normal points straight up, so lighting ignores the droop; normals are
                    // never recalculated.
                    nrm.Add(Vector3.up);
                    nrm.Add(Vector3.up);
                    uvs.Add(new Vector2(0f, p));
                    uvs.Add(new Vector2(1f, p));
                }
                for (int r = 0; r < Rings; r++)
                {
                    // a and a+1 are one ring and a+2 and a+3 the next; the two triangles fill the
                    // quad between them, and their winding sets which face is the front.
                    int a = baseIndex + r * 2;
                    tri.Add(a); tri.Add(a + 2); tri.Add(a + 1);
                    tri.Add(a + 1); tri.Add(a + 2); tri.Add(a + 3);
                }
            }
            leafMesh = new Mesh { name = "CannabisLeaf" };
            leafMesh.SetVertices(pos);
            leafMesh.SetNormals(nrm);
            leafMesh.SetUVs(0, uvs);
            leafMesh.SetTriangles(tri, 0);
            leafMesh.RecalculateBounds();
            return leafMesh;
        }

        Transform stem;
        Transform mound;
        Transform sprout;
        Transform[] leaves;
        Transform cola;
        Material leafMat, stemMat, budMat, pistilMat;
        /// <summary>
        /// Strain whose tint the materials carry; it starts null, so the first occupied Set always
        /// applies a tint.
        /// </summary>
        string builtFor;

        /// <summary>
        /// Use this rather than a bare AddComponent, because Set dereferences the parts that only
        /// BuildBase creates.
        /// </summary>
        public static PlantVisual Create(Transform parent)
        {
            var go = new GameObject("Plant");
            go.transform.SetParent(parent, false);
            var plant = go.AddComponent<PlantVisual>();
            plant.BuildBase();
            return plant;
        }

        void BuildBase()
        {
            leafMat = AvatarMaterials.Get(new Color(0.16f, 0.5f, 0.15f), 0.3f);
            stemMat = AvatarMaterials.Get(new Color(0.24f, 0.42f, 0.14f), 0.2f);
            budMat = AvatarMaterials.Get(new Color(0.34f, 0.62f, 0.2f), 0.25f);
            pistilMat = AvatarMaterials.Get(new Color(1f, 0.55f, 0.15f), 0.3f);

            mound = PartBuilder.Ell(transform, "Mound",
                AvatarMaterials.Get(new Color(0.24f, 0.16f, 0.1f), 0.1f),
                new Vector3(0f, 0.01f, 0f), 0.12f, 0.035f, 0.12f);
            sprout = PartBuilder.Ell(transform, "Sprout", stemMat,
                new Vector3(0f, 0.05f, 0f), 0.012f, 0.05f, 0.012f);
            stem = PartBuilder.Prim(PrimitiveType.Cylinder, transform, "Stem", stemMat,
                new Vector3(0f, 0.2f, 0f), new Vector3(0.03f, 0.2f, 0.03f));

            // Leaves start hidden with zero scale; Set gives them position, rotation and scale.
            leaves = new Transform[MaxWhorls * 2];
            for (int i = 0; i < leaves.Length; i++)
            {
                leaves[i] = PartBuilder.Mesh(transform, "Leaf", LeafMesh(), leafMat,
                    Vector3.zero, Vector3.zero);
                leaves[i].gameObject.SetActive(false);
            }

            // Buds are children of this pivot, so scaling or moving the pivot moves the whole
            // cluster.
            cola = PartBuilder.Pivot(transform, "Cola", Vector3.zero);
            cola.gameObject.SetActive(false);
            PartBuilder.Ell(cola, "Main", budMat, new Vector3(0f, 0.06f, 0f), 0.05f, 0.11f, 0.05f);
            // Five buds at 72° steps alternate between two heights, each with a pistil on the same
            // bearing, a little further out and higher.
            for (int i = 0; i < 5; i++)
            {
                float a = i * 72f * Mathf.Deg2Rad;
                PartBuilder.Ell(cola, "Bud", budMat,
                    new Vector3(Mathf.Sin(a) * 0.055f, 0.01f + (i % 2) * 0.04f, Mathf.Cos(a) * 0.055f),
                    0.032f, 0.055f, 0.032f);
                PartBuilder.Ell(cola, "Pistil", pistilMat,
                    new Vector3(Mathf.Sin(a) * 0.075f, 0.03f + (i % 2) * 0.05f, Mathf.Cos(a) * 0.075f),
                    0.008f, 0.014f, 0.008f);
            }
            for (int i = 0; i < 4; i++)
            {
                PartBuilder.Ell(cola, "Pistil", pistilMat,
                    new Vector3(Mathf.Sin(i * 1.6f) * 0.03f, 0.12f + i * 0.006f, Mathf.Cos(i * 1.6f) * 0.03f),
                    0.007f, 0.016f, 0.007f);
            }
        }

        /// strainId "" clears the plot; otherwise growth (0..1) and thirsty state.
        public void Set(string strainId, float growth, bool thirsty)
        {
            // Null counts as an empty plot, the same as "".
            bool occupied = !string.IsNullOrEmpty(strainId);
            mound.gameObject.SetActive(occupied);
            // Uses the same 0.06 cut as the stem below, so the sprout and the stem are never shown
            // together. Growth is not clamped yet, so negative growth still shows the sprout.
            sprout.gameObject.SetActive(occupied && growth < 0.06f);

            if (!occupied)
            {
                stem.gameObject.SetActive(false);
                cola.gameObject.SetActive(false);
                foreach (var l in leaves) l.gameObject.SetActive(false);
                return;
            }

            // Clearing the plot keeps builtFor, so replanting the same strain skips the lookup and
            // reuses the tinted materials.
            if (builtFor != strainId)
            {
                builtFor = strainId;
                // Foliage and buds lean toward the strain's tint.
                var tint = StrainDatabase.Get(strainId).tintColor;
                var greenLeaf = Color.Lerp(new Color(0.16f, 0.5f, 0.15f),
                                           tint * 0.6f, 0.22f);
                leafMat = AvatarMaterials.Get(greenLeaf, 0.3f);
                budMat = AvatarMaterials.Get(Color.Lerp(new Color(0.34f, 0.62f, 0.2f), tint, 0.35f), 0.25f);
                // Hidden leaves are retinted too, so whorls that appear later already match.
                foreach (var l in leaves)
                    l.GetComponent<Renderer>().sharedMaterial = leafMat;
                // Everything on the cola but the pistils takes the bud colour.
                foreach (var r in cola.GetComponentsInChildren<Renderer>(true))
                    if (r.sharedMaterial != pistilMat) r.sharedMaterial = budMat;
            }

            growth = Mathf.Clamp01(growth);
            bool hasPlant = growth >= 0.06f;
            stem.gameObject.SetActive(hasPlant);
            // Unity's cylinder primitive is 2 units tall, so a Y scale of h*0.5 gives height h and
            // the position puts its base at 0. Growth 0.5 gives h = 0.5.
            float h = Mathf.Lerp(0.05f, 0.95f, Mathf.SmoothStep(0f, 1f, growth));
            stem.localScale = new Vector3(Mathf.Lerp(0.014f, 0.036f, growth), h * 0.5f, Mathf.Lerp(0.014f, 0.036f, growth));
            stem.localPosition = new Vector3(0f, h * 0.5f, 0f);

            // Growth 0.06 gives 1 whorl, 0.5 gives floor(3.995)+1 = 4, and 1 gives floor(7.99)+1 =
            // 8, so full growth never overflows the pool.
            int whorls = hasPlant ? Mathf.Clamp(1 + Mathf.FloorToInt(growth * 7.99f), 1, MaxWhorls) : 0;
            float thirst = thirstyFactor(thirsty);
            for (int w = 0; w < MaxWhorls; w++)
            {
                for (int s = 0; s < 2; s++)
                {
                    var leaf = leaves[w * 2 + s];
                    bool shown = w < whorls;
                    leaf.gameObject.SetActive(shown);
                    if (!shown) continue;
                    // whorls up the stem, the two sides facing opposite ways
                    float along = (w + 1f) / MaxWhorls;
                    // along is 0.125 for the first whorl and 1 for the eighth, so whorls sit from
                    // near 0.05 up to 96% of the stem.
                    float attach = Mathf.Lerp(0.05f, h * 0.96f, along); // whorls spread up the stem, early ones low
                    // Lower whorls are bigger (×1 down to ×0.5), and growth scales them until it
                    // reaches 2/3. At growth 1 the first whorl gets 0.9375 * 0.44 ≈ 0.41.
                    float sizeFactor = Mathf.Lerp(1f, 0.5f, along)
                                       * (0.3f + 0.7f * Mathf.Clamp01(growth * 1.5f));
                    // After this, the newest whorl's progress fraction scales it from half size to
                    // full. At growth 0.5 that fraction is 3.995 - 3 = 0.995.
                    sizeFactor *= 0.44f;
                    // the newest whorl grows in
                    if (w == whorls - 1) sizeFactor *= Mathf.Lerp(0.5f, 1f,
                        Mathf.Clamp01(growth * 7.99f - (whorls - 1)));
                    // Each whorl turns 137.5° from the one below, and the two leaves of a whorl
                    // face 180° apart.
                    float spin = w * 137.5f + s * 180f;
                    // Tilt rises from 4° to 42° up the stem. Thirst subtracts 50°, so the first
                    // whorl's 8.75° becomes -41.25° and the tilt reverses direction.
                    float drop = Mathf.Lerp(4f, 42f, along) - thirst * 50f;
                    leaf.localPosition = new Vector3(0f, attach, 0f);
                    // The pitch is applied in the leaf's own frame before the spin about the stem,
                    // so each leaf tilts along its own facing.
                    leaf.localRotation = Quaternion.Euler(0f, spin, 0f)
                                         * Quaternion.Euler(-drop, 0f, 0f);
                    leaf.localScale = Vector3.one * sizeFactor;
                }
            }

            bool hasColas = growth > 0.72f;
            cola.gameObject.SetActive(hasColas);
            if (hasColas)
            {
                // Maps growth 0.72..1 onto 0..1, so growth 0.86 gives cf 0.5 and a scale of 0.7.
                float cf = Mathf.Clamp01((growth - 0.72f) / 0.28f);
                cola.localPosition = new Vector3(0f, h, 0f);
                // grows as the plant matures
                cola.localScale = Vector3.one * Mathf.Lerp(0.25f, 1.15f, cf);
            }
        }

        static float thirstyFactor(bool thirsty) => thirsty ? 1f : 0f;

        float time;

        /// <summary>
        /// Rewrites the root's rotation every frame, so any rotation set on this object elsewhere
        /// is lost. time starts at 0 for each plant, so plants created on the same frame sway in
        /// step.
        /// </summary>
        void Update()
        {
            time += Time.deltaTime;
            transform.localRotation = Quaternion.Euler(
                Mathf.Sin(time * 1.1f) * 1.3f,
                0f,
                Mathf.Sin(time * 0.8f + 1f) * 1.3f);
        }
    }
}
