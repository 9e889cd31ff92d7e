using UnityEngine;

namespace WeedGame.Audio
{
    /// <summary>
    /// A coarse map from any world point to the nearest point that is water, so a
    /// sound can be placed out at sea relative to the listener.
    ///
    /// Built once from the active terrain on a 3 m grid: cells whose ground lies
    /// below sea level, and every cell on the map border, seed the field; forward
    /// and backward 8-neighbour sweeps then carry each seed's position outward. The
    /// field is rebuilt only when the active terrain changes. Anything off-map
    /// reports "at sea, here".
    /// </summary>
    public static class ShoreField
    {
        public const float SeaLevel = -1f; // world height below which terrain counts as water

        /// <summary>
        /// Grid spacing. A 1000 m terrain gives 334 cells per side, and results are only as precise
        /// as this.
        /// </summary>
        private const float Cell = 3f;

        private static Terrain source;
        private static Vector2 origin;
        private static int w, h;
        /// <summary>
        /// origin.y holds world z, not height.
        /// </summary>
        private static Vector2[] nearest; // per cell: nearest water cell centre (x, z), NaN = none yet

        /// Nearest open-water point (x,z) to `p`, plus its sea level and the distance.
        public static bool TryNearest(Vector3 p, out Vector3 sea, out float distance)
        {
            sea = Vector3.zero;
            distance = float.MaxValue;
            if (!Ensure()) return false;
            // FloorToInt sends points just before the origin to -1, so they count as off-map
            // rather than cell 0.
            int i = Mathf.FloorToInt((p.x - origin.x) / Cell);
            int j = Mathf.FloorToInt((p.z - origin.y) / Cell);
            if (i < 0 || j < 0 || i >= w || j >= h)
            {
                sea = new Vector3(p.x, SeaLevel, p.z);
                distance = 0f;
                return true; // off the map = already out at sea
            }
            var n = nearest[j * w + i];
            if (float.IsNaN(n.x)) return false;
            sea = new Vector3(n.x, SeaLevel, n.y);
            // Distance runs from p itself to the chosen cell centre, not from p's cell centre.
            distance = Vector2.Distance(new Vector2(p.x, p.z), n);
            return true;
        }

        private static bool Ensure()
        {
            var t = Terrain.activeTerrain;
            if (t == null) return false;
            // A rebuild happens only when the terrain reference changes. Editing heights or moving
            // the same terrain keeps the old field.
            if (t == source && nearest != null) return true;
            source = t;
            var o = t.transform.position;
            var s = t.terrainData.size;
            origin = new Vector2(o.x, o.z);
            w = Mathf.CeilToInt(s.x / Cell);
            h = Mathf.CeilToInt(s.z / Cell);
            // A build samples height once per cell on the calling thread, roughly 111,000 samples
            // for a 1000 m terrain.
            nearest = new Vector2[w * h];
            var none = new Vector2(float.NaN, float.NaN);

            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    float x = origin.x + (i + 0.5f) * Cell;
                    float z = origin.y + (j + 0.5f) * Cell;
                    // SampleHeight is relative to the terrain, so the terrain's world y is added
                    // before comparing with SeaLevel.
                    float y = t.SampleHeight(new Vector3(x, 0f, z)) + o.y;
                    bool mapEdge = i == 0 || j == 0 || i == w - 1 || j == h - 1;
                    // A cell counts as water only 5 cm below sea level. Seeding the whole border
                    // gives every cell a target and matches off-map counting as sea.
                    nearest[j * w + i] = (y < SeaLevel - 0.05f || mapEdge) ? new Vector2(x, z) : none;
                }

            // Two passes of forward and backward 8-neighbour sweeps carry each seed's own cell outward.
            for (int pass = 0; pass < 2; pass++)
            {
                // The forward sweep reads only already-visited neighbours (left and the row
                // above), and the backward sweep reads the mirror set. This lets a seed cross the
                // whole grid in one pass.
                for (int j = 0; j < h; j++)
                    for (int i = 0; i < w; i++)
                    {
                        Relax(i, j, i - 1, j);
                        Relax(i, j, i, j - 1);
                        Relax(i, j, i - 1, j - 1);
                        Relax(i, j, i + 1, j - 1);
                    }
                for (int j = h - 1; j >= 0; j--)
                    for (int i = w - 1; i >= 0; i--)
                    {
                        Relax(i, j, i + 1, j);
                        Relax(i, j, i, j + 1);
                        Relax(i, j, i + 1, j + 1);
                        Relax(i, j, i - 1, j + 1);
                    }
            }
            return true;
        }

        private static void Relax(int i, int j, int ni, int nj)
        {
            if (ni < 0 || nj < 0 || ni >= w || nj >= h) return;
            var n = nearest[nj * w + ni];
            if (float.IsNaN(n.x)) return;
            int me = j * w + i;
            var here = new Vector2(origin.x + (i + 0.5f) * Cell, origin.y + (j + 0.5f) * Cell);
            var cur = nearest[me];
            // A neighbour's seed replaces this cell's only when it is closer to this cell's
            // centre. The result approximates, rather than guarantees, the true nearest water.
            if (float.IsNaN(cur.x) || (n - here).sqrMagnitude < (cur - here).sqrMagnitude)
                nearest[me] = n;
        }
    }
}
